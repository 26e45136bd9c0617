// Eternity scroll (EternityScroll.razor.cs): pages the list in as the reader nears either end of its
// scrolling container (Load("next" | "previous")), reports the page most on screen (OnVisiblePage)
// and keeps the rows in view still while pages are added or dropped above them. Rows carry data-page,
// the first row of a page data-page-start; the rows' container mirrors the list's state in data-*.

// How near an end, in pixels, starts loading the next page there.
const Margin = 400;

function scrollParent(el) {
    for (let p = el.parentElement; p; p = p.parentElement) {
        const y = getComputedStyle(p).overflowY;
        if (y === 'auto' || y === 'scroll') return p;
    }
    return document.scrollingElement;
}

export function attach(root, dotnet) {
    const rows = root.querySelector('.eternity-rows');
    const scroller = scrollParent(root);
    const target = scroller === document.scrollingElement ? window : scroller;
    let busy = false;
    let gen = rows.dataset.gen;
    let visible = 0;
    let anchor = null;
    let frame = 0;

    const top = () => scroller === document.scrollingElement ? 0 : scroller.getBoundingClientRect().top;
    const bottom = () => scroller === document.scrollingElement ? window.innerHeight : scroller.getBoundingClientRect().bottom;

    // The first row in view, as its page and place on that page (a re-render may swap the row's
    // element), and where it sits, to hold it there when rows change above it.
    function remember() {
        anchor = null;
        const t = top();
        const counts = {};
        for (const row of rows.querySelectorAll('[data-page]')) {
            const page = row.dataset.page;
            counts[page] = (counts[page] || 0) + 1;
            const r = row.getBoundingClientRect();
            if (r.bottom > t) {
                anchor = { page, index: counts[page] - 1, offset: r.top - t };
                return;
            }
        }
    }

    function anchorRow() {
        return anchor && rows.querySelectorAll(`[data-page="${anchor.page}"]`)[anchor.index];
    }

    function load(direction) {
        busy = true;
        dotnet.invokeMethodAsync('Load', direction)
            .catch(() => false)
            .then(() => { busy = false; schedule(); });
    }

    function check() {
        frame = 0;
        if (!root.isConnected) return;
        const t = top(), b = bottom();
        const box = rows.getBoundingClientRect();

        // The page whose rows fill most of the view.
        const shown = {};
        for (const row of rows.querySelectorAll('[data-page]')) {
            const r = row.getBoundingClientRect();
            const h = Math.min(r.bottom, b) - Math.max(r.top, t);
            if (h > 0) shown[row.dataset.page] = (shown[row.dataset.page] || 0) + h;
        }
        let best = 0, most = 0;
        for (const page in shown) if (shown[page] > most) { most = shown[page]; best = +page; }
        if (best && best !== visible) {
            visible = best;
            dotnet.invokeMethodAsync('OnVisiblePage', best).catch(() => { });
        }

        remember();
        // Nothing pages while the list is (re)loading and has no rows yet.
        if (busy || !rows.querySelector('[data-page]')) return;
        if (rows.dataset.hasNext === 'true' && box.bottom - b < Margin) load('next');
        else if (rows.dataset.hasPrev === 'true' && rows.dataset.loadingPrev !== 'true' && t - box.top < Margin) load('previous');
    }

    function schedule() {
        if (!frame) frame = requestAnimationFrame(check);
    }

    // Rows added or dropped: put the remembered row back where it was, unless the list was reset.
    const observer = new MutationObserver(() => {
        if (rows.dataset.gen !== gen) {
            gen = rows.dataset.gen;
            anchor = null;
            // A reset list starts at its top.
            const shift = root.getBoundingClientRect().top - top();
            if (shift < 0) scroller.scrollTop += shift;
        } else if (anchorRow()) {
            const moved = anchorRow().getBoundingClientRect().top - top() - anchor.offset;
            if (Math.abs(moved) >= 1) scroller.scrollTop += moved;
        }
        schedule();
    });
    observer.observe(rows, { childList: true, subtree: true, attributes: true, attributeFilter: ['data-gen', 'data-has-next', 'data-has-prev'] });
    target.addEventListener('scroll', schedule, { passive: true });
    window.addEventListener('resize', schedule);
    schedule();

    return {
        // Scrolls the page's first row to the top; a page not loaded yet scrolls to that end.
        scrollToPage(page) {
            const start = rows.querySelector(`[data-page-start="${page}"]`);
            const first = +rows.dataset.first;
            let shift;
            if (start) shift = start.getBoundingClientRect().top - top();
            else if (page < first) shift = rows.getBoundingClientRect().top - top();
            else shift = rows.getBoundingClientRect().bottom - bottom();
            scroller.scrollTop += shift;
            remember();
        },
        dispose() {
            observer.disconnect();
            target.removeEventListener('scroll', schedule);
            window.removeEventListener('resize', schedule);
            if (frame) cancelAnimationFrame(frame);
        },
    };
}
