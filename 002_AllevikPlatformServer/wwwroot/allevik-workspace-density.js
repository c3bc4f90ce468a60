// Report workspaces (body.allevikReportWorkspace): AllevikWorkspaceDensity.refresh fits the report area
// between the header and the footer; it runs on load, on resize and after each command.
var AllevikWorkspaceDensity = {
    refresh: function () {
        var main = document.querySelector('.allevikReportWorkspace main'), used = 0;
        if (!main) return;
        ['header', '#status', 'footer'].forEach(function (part) { var e = document.querySelector(part); if (e) used += e.offsetHeight; });
        main.style.maxHeight = Math.max(200, window.innerHeight - used) + 'px';
    }
};
addEventListener('DOMContentLoaded', AllevikWorkspaceDensity.refresh);
addEventListener('resize', AllevikWorkspaceDensity.refresh);
