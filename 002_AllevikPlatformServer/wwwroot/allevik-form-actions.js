// The command buttons of Allevik forms: allevikFreeProgress marks the page busy while a command runs,
// so its buttons take no second click (allevik-form-actions.css).
function allevikFreeProgress(busy) {
    document.body.setAttribute('aria-busy', busy ? 'true' : 'false');
}

// The forms' posts reach the server's /api routes (designer pages under /api/report-designer/...), which take a
// POST only with X-Allevik-Client: local-web; a browser's own form submission can't send it, so each goes by fetch.
function allevikFormPost(form, fields) {
    var body = new URLSearchParams(new FormData(form));
    Object.keys(fields || {}).forEach(function (name) { body.set(name, fields[name]); });
    return fetch(form.action, { method: 'POST', credentials: 'same-origin', headers: { 'X-Allevik-Client': 'local-web' }, body: body });
}

// A submit posts with its button. A file answer is saved (printed for a data-free-print button), a page answer
// takes this page's place, any other answer's message goes to the status line.
document.addEventListener('submit', function (e) {
    var button = e.submitter, fields = {};
    e.preventDefault();
    if (button && button.name) fields[button.name] = button.value;
    allevikFreeProgress(true);
    allevikFormPost(e.target, fields).then(function (answer) {
        var file = /attachment;\s*filename="?([^";]+)/.exec(answer.headers.get('Content-Disposition') || '');
        if (file) return answer.blob().then(function (blob) { allevikFormFile(blob, file[1], button && button.hasAttribute('data-free-print')); });
        if (/text\/html/.test(answer.headers.get('Content-Type'))) return answer.text().then(function (html) { document.body.replaceWith(new DOMParser().parseFromString(html, 'text/html').body); });
        return answer.json().catch(function () { return {}; }).then(function (body) { allevikFormStatus(body.message || body.title || 'İşlem tamamlanamadı.'); });
    }, function () { allevikFormStatus('İşlem tamamlanamadı. Bağlantıyı kontrol edin.'); })
    .then(function () { allevikFreeProgress(false); });
});

function allevikFormFile(blob, name, print) {
    var url = URL.createObjectURL(blob), target = document.createElement(print ? 'iframe' : 'a');
    if (print) { target.className = 'allevikPrintFrame'; target.onload = function () { target.contentWindow.print(); }; target.src = url; }
    else { target.href = url; target.download = name; }
    document.body.appendChild(target);
    if (!print) { target.click(); target.remove(); }
    setTimeout(function () { URL.revokeObjectURL(url); }, 60000);
}

function allevikFormStatus(text) {
    var status = document.getElementById('status');
    if (status) status.textContent = text; else alert(text);
}
