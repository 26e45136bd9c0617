// Where a person's sensors reported from (PersonMap.razor.cs), on Leaflet. The app has no map
// tiles, so the points and the track between them are drawn on the container's plain background.
import '../lib/leaflet/leaflet.js';

const L = window.L;

// PersonEventType: a panic alarm stands out, a keepalive is quiet.
const colors = { PanicAlarm: '--danger', Keepalive: '--text-muted' };

function color(name) {
    return getComputedStyle(document.documentElement).getPropertyValue(name).trim() || '#2563eb';
}

export function initMap(id, points) {
    const map = L.map(id, { attributionControl: false, zoomSnap: 0.25 });
    const layer = L.layerGroup().addTo(map);

    function draw(list) {
        layer.clearLayers();
        if (!list || list.length === 0) {
            map.setView([0, 0], 2);
            return;
        }
        // Oldest first, so the track runs in time order and the newest dot lies on top.
        const latlngs = list.map(p => [p.lat, p.lng]);
        L.polyline(latlngs, { color: color('--accent'), weight: 2, opacity: 0.5, dashArray: '4 6' }).addTo(layer);
        list.forEach((p, i) => {
            const last = i === list.length - 1;
            L.circleMarker([p.lat, p.lng], {
                radius: last ? 8 : 5,
                color: '#fff',
                weight: 2,
                fillColor: color(colors[p.eventType] || '--accent'),
                fillOpacity: last ? 1 : 0.7,
            }).bindTooltip(`${p.eventType} · ${new Date(p.timestamp).toLocaleString()}`).addTo(layer);
        });
        map.fitBounds(L.latLngBounds(latlngs), { padding: [30, 30], maxZoom: 17 });
    }

    draw(points);
    return {
        updatePoints: draw,
        dispose: () => map.remove(),
    };
}
