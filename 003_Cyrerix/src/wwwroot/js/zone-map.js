// Zone boundaries, picture regions and a reference marker (ZoneMap.razor.cs), on Leaflet. The app has
// no map tiles, so a boundary is drawn on the container's plain background; in image mode the regions
// lie on the picture, each point [x, y] running 0 to 1 across and down it. Points travel as [lat, lng]
// (map) or [x, y] (picture) pairs; the editor reports its state to OnMapState.
import '../lib/leaflet/leaflet.js';

const L = window.L;

function color(name) {
    return getComputedStyle(document.documentElement).getPropertyValue(name).trim() || '#2563eb';
}

// The picture's natural size; a picture that cannot be had fails the init with "image-unavailable".
function loadImage(url) {
    return new Promise((resolve, reject) => {
        const img = new Image();
        img.onload = () => img.naturalWidth && img.naturalHeight ? resolve(img) : reject(new Error('image-unavailable'));
        img.onerror = () => reject(new Error('image-unavailable'));
        img.src = url;
    });
}

export async function initZoneMap(id, dotnet, o) {
    const el = document.getElementById(id);
    const editable = !!o.editable;
    const imageMode = !!o.image;
    let H = 0, W = 0, imageBounds = null;
    let map;

    if (imageMode) {
        const img = await loadImage(o.image.url);
        // The picture spans H map units high and W wide, keeping its shape.
        H = 1000;
        W = H * img.naturalWidth / img.naturalHeight;
        imageBounds = L.latLngBounds([0, 0], [H, W]);
        map = L.map(el, { crs: L.CRS.Simple, attributionControl: false, doubleClickZoom: !editable, zoomSnap: 0.25, minZoom: -4, maxZoom: 4 });
        L.imageOverlay(o.image.url, imageBounds).addTo(map);
    } else {
        map = L.map(el, { attributionControl: false, doubleClickZoom: !(editable || o.place), minZoom: 1, maxZoom: 20 });
    }

    const toLatLng = p => imageMode ? L.latLng((1 - p[1]) * H, p[0] * W) : L.latLng(p[0], p[1]);
    const clamp = v => Math.round(Math.min(1, Math.max(0, v)) * 10000) / 10000;
    const fromLatLng = ll => imageMode ? [clamp(ll.lng / W), clamp(1 - ll.lat / H)] : [ll.lat, ll.lng];
    // A point put on the picture stays on it.
    const inside = ll => imageMode ? L.latLng(Math.min(H, Math.max(0, ll.lat)), Math.min(W, Math.max(0, ll.lng))) : ll;

    // Read-only boundaries behind the zone's own.
    const kinds = {
        parent: { color: color('--text-muted'), weight: 1.5, dashArray: '6 4', fill: false },
        child: { color: color('--success'), weight: 1.5, fillOpacity: 0.05 },
        other: { color: color('--text-faint'), weight: 1, fillOpacity: 0.05 },
    };
    const contextLayer = L.featureGroup().addTo(map);
    (o.context || []).forEach(c => (c.polygons || []).forEach(p =>
        L.polygon(p.map(toLatLng), { ...(kinds[c.kind] || kinds.other), interactive: false }).addTo(contextLayer)));

    const polyLayer = L.featureGroup().addTo(map);
    const handleLayer = L.layerGroup().addTo(map);
    const accent = color('--accent');
    const vertexIcon = L.divIcon({ className: 'zmap-handle', iconSize: [12, 12] });
    const firstIcon = L.divIcon({ className: 'zmap-handle zmap-first', iconSize: [14, 14] });
    const midIcon = L.divIcon({ className: 'zmap-handle zmap-mid', iconSize: [10, 10] });

    let polys = (o.polygons || []).map((p, i) => ({ latlngs: p.map(toLatLng), name: (o.names && o.names[i]) || '' }));
    let selected = -1;
    let drawing = null;
    let dirty = false;
    let marker = null;

    const full = () => o.maxPolygons > 0 && polys.length >= o.maxPolygons;
    const pointsFull = n => o.maxPoints > 0 && n >= o.maxPoints;

    function report() {
        dotnet.invokeMethodAsync('OnMapState', {
            polygons: polys.length,
            selected: selected >= 0,
            drawing: !!drawing,
            draftPoints: drawing ? drawing.length : 0,
            dirty,
            selectedIndex: selected,
            names: imageMode ? polys.map(p => p.name) : null,
            points: polys.map(p => p.latlngs.length),
        }).catch(() => { });
    }

    function addPoint(ll) {
        if (pointsFull(drawing.length)) return;
        drawing.push(inside(ll));
        redraw();
    }

    function redraw() {
        polyLayer.clearLayers();
        handleLayer.clearLayers();
        polys.forEach((p, i) => {
            p.layer = L.polygon(p.latlngs, {
                color: accent, weight: i === selected ? 3 : 2, fillOpacity: i === selected ? 0.3 : 0.15, bubblingMouseEvents: false,
            }).addTo(polyLayer);
            if (imageMode && p.name) p.layer.bindTooltip(p.name, { permanent: true, direction: 'center', className: 'zmap-label' });
            p.layer.on('click', e => {
                if (drawing) addPoint(e.latlng);
                else if (editable) {
                    select(i);
                    // Keys (Delete, Esc) then reach the map.
                    el.focus({ preventScroll: true });
                }
            });
        });
        if (editable && selected >= 0 && !drawing) handles(polys[selected]);
        if (drawing) {
            L.polyline(drawing, { color: accent, weight: 2, dashArray: '4 4', interactive: false }).addTo(handleLayer);
            drawing.forEach((ll, k) => {
                const m = L.marker(ll, { icon: k === 0 ? firstIcon : vertexIcon, keyboard: false }).addTo(handleLayer);
                // Clicking the first point closes the shape.
                m.on('click', () => k === 0 ? finishDrawing() : undefined);
            });
        }
        report();
    }

    function changed() {
        dirty = true;
        redraw();
    }

    // Corner handles of the selected shape: drag to move, double-click to remove; the hollow
    // handles between corners add one.
    function handles(p) {
        p.latlngs.forEach((ll, k) => {
            const m = L.marker(ll, { icon: vertexIcon, draggable: true, keyboard: false }).addTo(handleLayer);
            // A marker without a click listener passes its clicks on to the map, which would deselect.
            m.on('click', L.DomEvent.stopPropagation);
            m.on('drag', () => {
                p.latlngs[k] = inside(m.getLatLng());
                p.layer.setLatLngs(p.latlngs);
            });
            m.on('dragend', changed);
            m.on('dblclick', () => {
                if (p.latlngs.length <= 3) return;
                p.latlngs.splice(k, 1);
                changed();
            });
        });
        if (pointsFull(p.latlngs.length)) return;
        p.latlngs.forEach((ll, k) => {
            const next = p.latlngs[(k + 1) % p.latlngs.length];
            const mid = L.latLng((ll.lat + next.lat) / 2, (ll.lng + next.lng) / 2);
            L.marker(mid, { icon: midIcon, keyboard: false }).addTo(handleLayer).on('click', () => {
                p.latlngs.splice(k + 1, 0, mid);
                changed();
            });
        });
    }

    function select(i) {
        selected = i >= 0 && i < polys.length ? i : -1;
        redraw();
    }

    function newName() {
        const taken = new Set(polys.map(p => p.name.toLowerCase()));
        let n = polys.length + 1;
        while (taken.has(`region ${n}`)) n++;
        return `Region ${n}`;
    }

    function startDrawing() {
        if (!editable || drawing || full()) return;
        selected = -1;
        drawing = [];
        el.style.cursor = 'crosshair';
        el.focus({ preventScroll: true });
        redraw();
    }

    function finishDrawing() {
        if (!drawing || drawing.length < 3) return;
        polys.push({ latlngs: drawing, name: imageMode ? newName() : '' });
        selected = polys.length - 1;
        drawing = null;
        el.style.cursor = '';
        changed();
    }

    function cancelDrawing() {
        if (!drawing) return;
        drawing = null;
        el.style.cursor = '';
        redraw();
    }

    function deletePolygon(i) {
        if (i < 0 || i >= polys.length) return;
        polys.splice(i, 1);
        selected = -1;
        changed();
    }

    function setMarker(ll, notify) {
        ll = ll.wrap();
        if (!marker) {
            marker = L.marker(ll, { draggable: true }).addTo(map);
            marker.on('click', L.DomEvent.stopPropagation);
            marker.on('dragend', () => {
                const at = marker.getLatLng().wrap();
                dotnet.invokeMethodAsync('OnMarkerFromMap', at.lat, at.lng).catch(() => { });
            });
        } else {
            marker.setLatLng(ll);
        }
        if (notify) dotnet.invokeMethodAsync('OnMarkerFromMap', ll.lat, ll.lng).catch(() => { });
    }

    function fit() {
        if (imageMode) map.fitBounds(imageBounds);
        else if (polys.length) map.fitBounds(polyLayer.getBounds(), { padding: [20, 20] });
        else if (contextLayer.getLayers().length) map.fitBounds(contextLayer.getBounds(), { padding: [20, 20] });
        else if (marker) map.setView(marker.getLatLng(), 16);
        else if (o.center) map.setView(o.center, 17);
        else map.setView([20, 0], 2);
    }

    map.on('click', e => {
        if (drawing) addPoint(e.latlng);
        else if (o.place) setMarker(e.latlng, true);
        else if (selected >= 0) select(-1);
    });
    const onKey = e => {
        if (e.key === 'Escape') {
            if (drawing) cancelDrawing();
            else if (selected >= 0) select(-1);
        } else if ((e.key === 'Delete' || e.key === 'Backspace') && editable && !drawing && selected >= 0) {
            e.preventDefault();
            if (o.hasDeleteDialog) dotnet.invokeMethodAsync('OnDeleteRequestedFromMap', selected).catch(() => { });
            else deletePolygon(selected);
        }
    };
    el.addEventListener('keydown', onKey);

    if (o.marker) setMarker(L.latLng(o.marker[0], o.marker[1]), false);
    redraw();
    fit();

    return {
        startDrawing,
        finishDrawing,
        cancelDrawing,
        undoPoint() {
            if (!drawing || drawing.length === 0) return;
            drawing.pop();
            redraw();
        },
        deleteSelected() {
            deletePolygon(selected);
        },
        clearAll() {
            polys = [];
            selected = -1;
            changed();
        },
        fit,
        // A rectangle over the middle of the view, for its corners to be dragged into place.
        addRectangle() {
            if (!editable || drawing || full()) return;
            const b = map.getBounds();
            const c = b.getCenter();
            const dLat = (b.getNorth() - b.getSouth()) / 4, dLng = (b.getEast() - b.getWest()) / 4;
            const corners = [[c.lat + dLat, c.lng - dLng], [c.lat + dLat, c.lng + dLng], [c.lat - dLat, c.lng + dLng], [c.lat - dLat, c.lng - dLng]];
            polys.push({ latlngs: corners.map(p => inside(L.latLng(p[0], p[1]))), name: imageMode ? newName() : '' });
            selected = polys.length - 1;
            changed();
        },
        selectPolygon(i) {
            if (editable && !drawing) select(i);
        },
        deletePolygon,
        renamePolygon(i, name) {
            if (i < 0 || i >= polys.length) return;
            polys[i].name = name;
            changed();
        },
        // The saved shapes: replaces what is drawn and clears the unsaved state. ZoneMap.SetPolygonsAsync
        // hands its array over as the params array, so the polygons arrive one argument each.
        setPolygons(...polygons) {
            polys = polygons.map(p => ({ latlngs: p.map(toLatLng), name: '' }));
            selected = -1;
            drawing = null;
            dirty = false;
            el.style.cursor = '';
            redraw();
        },
        getPolygons: () => polys.map(p => p.latlngs.map(fromLatLng)),
        getRegions: () => polys.map(p => ({ name: p.name, points: p.latlngs.map(fromLatLng) })),
        placeMarkerAtCenter() {
            setMarker(map.getCenter(), true);
        },
        removeMarker() {
            if (marker) marker.remove();
            marker = null;
            dotnet.invokeMethodAsync('OnMarkerFromMap', null, null).catch(() => { });
        },
        dispose() {
            el.removeEventListener('keydown', onKey);
            map.remove();
        },
    };
}
