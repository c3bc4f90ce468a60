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
