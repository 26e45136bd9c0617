// The rule canvas (FlowCanvas.razor.cs) on Drawflow: window.cyrerixFlow.<method>(canvasId, ...).
// The graph is Drawflow's own export ({ drawflow: { Home: { data } } }, GraphConverter reads it);
// each node's name is its RuleCatalog key and its data the node's settings, "_label" the text shown.
// copy-lib.mjs copies this file to wwwroot/lib/cyrerix-flow.js, where App.razor loads it.
(function () {
    var canvases = {};

    // Ports per node kind, and the class RuleCatalog.CssClass gives it.
    var shapes = {
        Trigger: { inputs: 0, outputs: 1, css: 'node-trigger' },
        Group: { inputs: 1, outputs: 2, css: 'node-logical' },
        Condition: { inputs: 1, outputs: 1, css: 'node-condition' },
        Action: { inputs: 1, outputs: 0, css: 'node-action' }
    };

    function esc(s) {
        var d = document.createElement('div');
        d.textContent = s == null ? '' : String(s);
        return d.innerHTML;
    }

    // As GraphConverter.NodeHtml.
    function nodeHtml(def, label) {
        return '<div class="df-node-inner"><span class="df-node-kind"><i class="bi ' + def.icon + '" aria-hidden="true"></i>' +
            esc(def.label) + '</span><span class="df-node-label">' + esc(label && String(label).trim() ? label : def.label) + '</span></div>';
    }

    function nodes(c) { return c.editor.drawflow.drawflow.Home.data; }

    function kindOf(c, id) {
        var n = nodes(c)[id];
        var def = n && c.catalog[n.name];
        return def ? def.kind : null;
    }

    // Why a drawn link breaks the rule's shape (GraphConverter.GraphToTree), or null when it is fine.
    function refusal(c, conn) {
        var from = kindOf(c, conn.output_id), to = kindOf(c, conn.input_id);
        if (from === 'Group' && conn.output_class === 'output_2' && to !== 'Action')
            return 'The else output can only connect to actions.';
        if ((from === 'Condition' || from === 'Group') && to === 'Condition')
            return 'A condition can only connect to a logic group or to actions.';
        if (to === 'Action' && nodes(c)[conn.input_id].inputs.input_1.connections.length > 1)
            return 'An action takes only one incoming connection.';
        return null;
    }

    function init(id, graphJson, catalogJson, dotnet) {
        var el = document.getElementById(id);
        var editor = new Drawflow(el);
        var c = { editor: editor, dotnet: dotnet, catalog: {} };
        JSON.parse(catalogJson).forEach(function (d) { c.catalog[d.key] = d; });
        canvases[id] = c;
        editor.start();
        load(id, graphJson);

        // The Trigger is the rule's entry point: removing it is refused (Delete key, context menu).
        var remove = editor.removeNodeId.bind(editor);
        c.remove = remove;
        editor.removeNodeId = function (nodeId) {
            if (kindOf(c, nodeId.slice(5)) === 'Trigger') {
                dotnet.invokeMethodAsync('OnTriggerRemoveBlockedFromJs');
                return;
            }
            remove(nodeId);
        };

        function changed() { dotnet.invokeMethodAsync('OnGraphChangedFromJs'); }
        editor.on('nodeSelected', function (nodeId) {
            var n = nodes(c)[nodeId];
            if (n) dotnet.invokeMethodAsync('OnNodeSelectedFromJs', n.name, String(nodeId), JSON.stringify(n.data || {}));
        });
        editor.on('nodeUnselected', function () {
            // Selecting another node unselects the first one just before; only a real deselect closes the panel.
            setTimeout(function () {
                if (canvases[id] === c && !editor.node_selected) dotnet.invokeMethodAsync('OnNodeSelectedFromJs', '', '', '{}');
            }, 0);
        });
        editor.on('nodeRemoved', changed);
        editor.on('nodeMoved', changed);
        editor.on('connectionRemoved', function () { if (!c.refusing) changed(); });
        editor.on('connectionCreated', function (conn) {
            var reason = refusal(c, conn);
            if (!reason) { changed(); return; }
            c.refusing = true;
            editor.removeSingleConnection(conn.output_id, conn.input_id, conn.output_class, conn.input_class);
            c.refusing = false;
            dotnet.invokeMethodAsync('OnConnectionRejectedFromJs', reason);
        });
    }

    function destroy(id) {
        var c = canvases[id];
        if (!c) return;
        delete canvases[id];
        c.editor.events = {};
        c.editor.container.innerHTML = '';
    }

    function load(id, graphJson) {
        var c = canvases[id];
        try {
            var graph = JSON.parse(graphJson || '{}');
            if (graph && graph.drawflow && graph.drawflow.Home) c.editor.import(graph);
            else c.editor.clear();
            return true;
        } catch (e) {
            console.warn('cyrerixFlow.load', e);
            return false;
        }
    }

    function exportGraph(id) {
        return JSON.stringify(canvases[id].editor.export());
    }

    // Returns the new node's id, or 0 for an unknown key.
    function addNode(id, key, x, y, data) {
        var c = canvases[id], def = c.catalog[key], shape = def && shapes[def.kind];
        if (!shape) return 0;
        data = data || {};
        return c.editor.addNode(key, shape.inputs, shape.outputs, x, y, shape.css, data, nodeHtml(def, data._label));
    }

    // False when the node is gone.
    function updateNodeData(id, nodeId, data) {
        var c = canvases[id], n = nodes(c)[nodeId];
        if (!n) return false;
        c.editor.updateNodeDataFromId(nodeId, data);
        var content = c.editor.container.querySelector('#node-' + nodeId + ' .drawflow_content_node');
        n.html = nodeHtml(c.catalog[n.name], data && data._label);
        if (content) content.innerHTML = n.html;
        return true;
    }

    // Removes every node but the Trigger; returns how many went.
    function clearCanvas(id) {
        var c = canvases[id], count = 0;
        Object.keys(nodes(c)).forEach(function (nodeId) {
            if (kindOf(c, nodeId) === 'Trigger') return;
            c.remove('node-' + nodeId);
            count++;
        });
        return count;
    }

    // FlowCanvas.MarkInvalidAsync hands its string[] over as the params array, so the ids arrive
    // one argument each.
    function markInvalid(id) {
        var el = canvases[id].editor.container;
        el.querySelectorAll('.drawflow-node.df-invalid').forEach(function (n) { n.classList.remove('df-invalid'); });
        Array.prototype.slice.call(arguments, 1).forEach(function (nodeId) {
            var n = el.querySelector('#node-' + nodeId);
            if (n) n.classList.add('df-invalid');
        });
    }

    // Applies zoom and pan; the canvas scales about its centre (Drawflow's transform).
    function view(e, zoom, x, y) {
        e.zoom = e.zoom_last_value = zoom;
        e.canvas_x = x;
        e.canvas_y = y;
        e.precanvas.style.transform = 'translate(' + x + 'px, ' + y + 'px) scale(' + zoom + ')';
    }

    // direction 1 zooms in, -1 out, 0 resets; returns the zoom level.
    function zoom(id, direction) {
        var e = canvases[id].editor;
        if (direction > 0) e.zoom_in();
        else if (direction < 0) e.zoom_out();
        else e.zoom_reset();
        return e.zoom;
    }

    function fitView(id) {
        var e = canvases[id].editor;
        var els = e.precanvas.querySelectorAll('.drawflow-node');
        var w = e.precanvas.clientWidth, h = e.precanvas.clientHeight;
        if (els.length === 0 || !w || !h) {
            view(e, 1, 0, 0);
            return 1;
        }
        var x1 = Infinity, y1 = Infinity, x2 = -Infinity, y2 = -Infinity;
        els.forEach(function (n) {
            x1 = Math.min(x1, n.offsetLeft);
            y1 = Math.min(y1, n.offsetTop);
            x2 = Math.max(x2, n.offsetLeft + n.offsetWidth);
            y2 = Math.max(y2, n.offsetTop + n.offsetHeight);
        });
        var pad = 40;
        var z = Math.min(w / (x2 - x1 + 2 * pad), h / (y2 - y1 + 2 * pad), 1);
        z = Math.max(e.zoom_min, z);
        // Puts the middle of the nodes at the middle of the view.
        view(e, z, z * (w / 2 - (x1 + x2) / 2), z * (h / 2 - (y1 + y2) / 2));
        return z;
    }

    // The middle of the view in canvas coordinates.
    function viewportCenter(id) {
        var e = canvases[id].editor;
        var w = e.precanvas.clientWidth, h = e.precanvas.clientHeight;
        return { x: w / 2 - e.canvas_x / e.zoom, y: h / 2 - e.canvas_y / e.zoom };
    }

    window.cyrerixFlow = {
        init: init, destroy: destroy, load: load, exportGraph: exportGraph, addNode: addNode,
        updateNodeData: updateNodeData, clearCanvas: clearCanvas, markInvalid: markInvalid,
        zoom: zoom, fitView: fitView, viewportCenter: viewportCenter
    };
})();
