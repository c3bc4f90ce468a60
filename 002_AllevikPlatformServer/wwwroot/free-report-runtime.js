// Free report workspace (the designer site's FreeReport.aspx, reached through /api/report-designer/{session}/):
// allevikFreeCommit hands the draft a command staged in the session on to the server's save.
function allevikFreeCommit() {
    var session = /\/api\/report-designer\/([^\/]+)\//.exec(location.pathname), status = document.getElementById('status');
    allevikFreeProgress(true);
    return fetch('/api/free-reports/runtime/save', {
        method: 'POST', credentials: 'same-origin',
        headers: { 'Content-Type': 'application/json', 'X-Allevik-Client': 'local-web' },
        body: JSON.stringify({ sessionId: session && session[1] })
    }).then(function (answer) {
        return answer.json().catch(function () { return {}; }).then(function (body) {
            status.textContent = answer.ok ? 'Tasarım kaydedildi.' : body.error || body.title || 'Tasarım kaydedilemedi.';
        });
    }, function () { status.textContent = 'Tasarım kaydedilemedi. Bağlantıyı kontrol edin.'; })
    .then(function () { allevikFreeProgress(false); });
}

// The workspace's buttons. The server's CSP (script-src 'self') runs none of the page's inline handlers, so this takes
// each click as the page describes it: an export posts the form (allevik-form-actions.js), "Kapat" asks the parent to
// close, a data-free-clear button empties the criteria, the dashboard's save posts its editor and then commits, and any
// other button runs the Commands callback with its ID.
document.addEventListener('click', function (e) {
    var button = e.target.closest('.allevikReportWorkspace form input[type=submit], .allevikReportWorkspace form button');
    if (!button || button.hasAttribute('data-free-export')) return;
    e.preventDefault();
    e.stopPropagation();
    if (button.type === 'button') return parent.postMessage({ type: 'allevik-free-close' }, location.origin);
    if (button.hasAttribute('data-free-clear')) return void (button.form.elements.Criteria.value = '');
    allevikFreeProgress(true);
    var done = function () { allevikFreeProgress(false); };
    if (document.getElementById('Dashboard')) return allevikFormPost(button.form).then(function (answer) { if (!answer.ok) throw answer; return allevikFreeCommit(); }).catch(done);
    allevikFormPost(button.form, { __CALLBACKID: 'Commands', __CALLBACKPARAM: button.id })
        .then(function (answer) { if (!answer.ok) throw answer; return answer.text(); })
        .then(allevikFreeCommandDone, done);
}, true);

// The callback's answer (the length of its event validation, "|", that, then the result), as the page's CallbackComplete
// takes it: an error to the status line, "filter" to the parent, "stage" committed; "refresh" and "clear" show the report again.
function allevikFreeCommandDone(text) {
    var result = text.slice(text.indexOf('|') + 1 + parseInt(text, 10)), status = document.getElementById('status');
    allevikFreeProgress(false);
    status.textContent = result.indexOf('error:') === 0 ? result.slice(6) : '';
    if (result === 'filter') parent.postMessage({ type: 'allevik-free-filter-ready' }, location.origin);
    else if (result === 'stage') allevikFreeCommit();
    else if (result.indexOf('error:') !== 0) location.reload();
    AllevikWorkspaceDensity.refresh();
}
