// The page builder's canvas in edit mode: every rendered node carries data-node-id. Clicking a node selects it
// and tells the editor around the canvas (the parent window) which node; the editor can select one the same way.
(() => {
    const message = 'zenvavel:canvas-select';
    const select = (node, notify) => {
        document.querySelectorAll('.zv-selected').forEach((selected) => selected.classList.remove('zv-selected'));
        if (!node) return;
        node.classList.add('zv-selected');
        if (notify && window.parent !== window) {
            window.parent.postMessage({ type: message, nodeId: node.dataset.nodeId }, window.location.origin);
        }
    };

    document.addEventListener('click', (event) => {
        const node = event.target.closest('[data-node-id]');
        if (!node) return;
        // Links and buttons inside the canvas do not navigate or submit while editing.
        event.preventDefault();
        event.stopPropagation();
        select(node, true);
    }, true);

    window.addEventListener('message', (event) => {
        if (event.origin !== window.location.origin || event.data?.type !== message) return;
        const node = [...document.querySelectorAll('[data-node-id]')].find((candidate) => candidate.dataset.nodeId === event.data.nodeId);
        select(node, false);
        node?.scrollIntoView({ block: 'center', behavior: 'smooth' });
    });
})();
