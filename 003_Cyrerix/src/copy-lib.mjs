// Copies the browser files of the npm packages into wwwroot/lib/<name>/, at the paths
// Components/App.razor loads. Run after `npm ci` (Cyrerix.csproj does both when wwwroot/lib is missing).
import { cpSync, mkdirSync, rmSync } from "node:fs";
import { dirname, join } from "node:path";
import { fileURLToPath } from "node:url";

const root = dirname(fileURLToPath(import.meta.url));
const lib = join(root, "wwwroot", "lib");

// [package file, path under wwwroot/lib]
const files = [
    ["bootstrap/dist/css/bootstrap.min.css", "bootstrap/bootstrap.min.css"],
    ["bootstrap/dist/js/bootstrap.bundle.min.js", "bootstrap/bootstrap.bundle.min.js"],
    // The css loads its fonts from ./fonts/.
    ["bootstrap-icons/font/bootstrap-icons.min.css", "bootstrap-icons/bootstrap-icons.min.css"],
    ["bootstrap-icons/font/fonts", "bootstrap-icons/fonts"],
    ["@fontsource-variable/inter/files/inter-latin-wght-normal.woff2", "inter/inter-latin-wght-normal.woff2"],
    ["drawflow/dist/drawflow.min.css", "drawflow/drawflow.min.css"],
    ["drawflow/dist/drawflow.min.js", "drawflow/drawflow.min.js"],
    // The css loads its marker and control images from ./images/.
    ["leaflet/dist/leaflet.css", "leaflet/leaflet.css"],
    ["leaflet/dist/leaflet.js", "leaflet/leaflet.js"],
    ["leaflet/dist/images", "leaflet/images"],
    ["mpegts.js/dist/mpegts.js", "mpegts/mpegts.js"],
];

rmSync(lib, { recursive: true, force: true });
for (const [from, to] of files) {
    const dest = join(lib, to);
    mkdirSync(dirname(dest), { recursive: true });
    cpSync(join(root, "node_modules", from), dest, { recursive: true });
}
// The project's own rule canvas script, kept in wwwroot/js (wwwroot/lib is not in the repo): after
// editing it, run `node copy-lib.mjs` again.
cpSync(join(root, "wwwroot", "js", "cyrerix-flow.js"), join(lib, "cyrerix-flow.js"));
console.log(`copy-lib: ${files.length} entries copied to ${lib}`);
