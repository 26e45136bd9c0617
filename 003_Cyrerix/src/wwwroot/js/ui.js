// Page helpers for the Blazor components.
(function () {
    // Open dialogs, newest last, each with the element that had focus before it opened.
    var dialogs = [];

    window.cyrerixUi = {
        // Modal.razor.cs, after the dialog first renders: the page behind stops scrolling and
        // focus moves onto the panel (tabindex -1), so Escape reaches its key handler.
        dialogOpened: function (panel) {
            dialogs.push({ panel: panel, returnTo: document.activeElement });
            document.body.style.overflow = 'hidden';
            if (panel && !panel.contains(document.activeElement)) panel.focus();
        },
        // Modal.razor.cs, on dispose: the panel is usually gone from the page by then (null), so
        // the newest dialog is taken. Focus goes back where it was, if that element is still there.
        dialogClosed: function (panel) {
            var i = dialogs.length - 1;
            for (var j = 0; panel && j < dialogs.length; j++) if (dialogs[j].panel === panel) i = j;
            if (i < 0) return;
            var entry = dialogs.splice(i, 1)[0];
            if (dialogs.length === 0) document.body.style.overflow = '';
            if (entry.returnTo && entry.returnTo.isConnected && entry.returnTo.focus) entry.returnTo.focus();
        },
        // Account.razor.cs, after the account is deleted: posts the sidebar's sign-out form.
        signOut: function () {
            document.querySelector('form[action="Account/Logout"]').submit();
        }
    };

    // Sidebar groups (NavMenu renders them expanded): a toggle folds its list, remembered per
    // data-nav-group key.
    var foldedKey = 'navGroupsFolded';
    function folded() {
        try { return JSON.parse(localStorage.getItem(foldedKey)) || []; } catch (e) { return []; }
    }
    function applyNav() {
        var keys = folded();
        document.querySelectorAll('[data-nav-group]').forEach(function (g) {
            var btn = g.querySelector('.nav-group-toggle');
            if (btn) btn.setAttribute('aria-expanded', keys.indexOf(g.dataset.navGroup) < 0 ? 'true' : 'false');
        });
    }
    document.addEventListener('click', function (e) {
        var btn = e.target.closest('.nav-group-toggle');
        var group = btn && btn.closest('[data-nav-group]');
        if (!group) return;
        var keys = folded().filter(function (k) { return k !== group.dataset.navGroup; });
        if (btn.getAttribute('aria-expanded') !== 'false') keys.push(group.dataset.navGroup);
        localStorage.setItem(foldedKey, JSON.stringify(keys));
        applyNav();
    });

    // AccountNav's "Back to Cyrerix" link (data-account-back) returns to the last page visited
    // outside the account pages.
    function applyBack() {
        var base = new URL(document.baseURI).pathname;
        var here = location.pathname.slice(base.length).toLowerCase();
        if (here !== 'account' && here.indexOf('account/') !== 0) {
            sessionStorage.setItem('accountBack', location.pathname + location.search);
        }
        var back = sessionStorage.getItem('accountBack');
        if (back) document.querySelectorAll('[data-account-back]').forEach(function (a) { a.href = back; });
    }

    function apply() { applyNav(); applyBack(); }
    apply();
    if (window.Blazor) Blazor.addEventListener('enhancedload', apply);
})();
