// The command buttons of Allevik forms: allevikFreeProgress marks the page busy while a command runs,
// so its buttons take no second click (allevik-form-actions.css).
function allevikFreeProgress(busy) {
    document.body.setAttribute('aria-busy', busy ? 'true' : 'false');
}
