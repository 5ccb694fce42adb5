/*
 * Holds a CSS block and a JavaScript function as C# string constants for live-view pages to embed.
 * The function attachDigitalZoom(host, video) keeps the scale zs and the offsets zx and zy in
 * closure state. Every gesture updates that state and then calls apply, which clamps the values
 * and writes the CSS transform.
 */
namespace ZaltaTro.App;

/// <summary>
/// Client-side digital zoom for live-view pages. Pure CSS transform:
/// mouse-wheel zoom (up = in), right-click = reset to 1:1 with the native
/// context menu suppressed, drag on the frame = zoom to show the selected
/// region (click-sized drags pass through to the native controls).
/// </summary>
internal static class DigitalZoomHtml
{
    /// <summary>
    /// The .dz-rect rule styles the box drawn during a drag, and .dz-ind styles the scale label.
    /// Both disable pointer events so they never catch the mouse. The script creates and removes
    /// them by these class names, so the names must match on both sides.
    /// </summary>
    internal const string Css =
        ".dz-rect { position: absolute; z-index: 6; border: 1px dashed #2ecc71; background: rgba(46,204,113,.12); pointer-events: none; }\r\n" +
        ".dz-ind { position: absolute; top: 6px; right: 36px; z-index: 4; background: rgba(0,0,0,.6); color: #2ecc71; font-size: 11px; padding: 2px 6px; border-radius: 4px; pointer-events: none; }";

    /// <summary>
    /// apply clamps zs to the range 1 to 10 and each offset to between W*(1-zs) and 0, and at 1x it
    /// drops the transform and label. Wheel example: at 1x with the cursor at x 100, wheel up gives
    /// ns 1.25 and zx = 100 - 100*1.25 = -25. Drag example on an 800x450 host at 1x, with a 200x100
    /// box at (300,175): ns = min(4, 4.5) = 4, and the centre (400,225) gives zx = 400 - 1600 =
    /// -1200 and zy = 225 - 900 = -675, both within the clamps. Move and up listeners sit on
    /// document so a drag can leave the video.
    /// </summary>
    internal const string Script =
        "function attachDigitalZoom(host, video) {\r\n" +
        "  var zs = 1, zx = 0, zy = 0;   // scale, translate (px, host space)\r\n" +
        "  // MAX_SCALE: 10x of a 1080p stream is ~100 source px filling the\r\n" +
        "  // viewport -- already past useful; beyond it is mush.\r\n" +
        "  var MAX_SCALE = 10;\r\n" +
        "  var ind = null;\r\n" +
        "  video.style.transformOrigin = '0 0';\r\n" +
        "  video.title = '滾輪縮放 · 拖框放大 · 右鍵還原 / wheel zoom · drag-box zoom · right-click reset';\r\n" +
        "  function hostRect() { return host.getBoundingClientRect(); }\r\n" +
        "  function apply() {\r\n" +
        "    var r = hostRect(), W = r.width, H = r.height;\r\n" +
        "    zs = Math.min(Math.max(zs, 1), MAX_SCALE);\r\n" +
        "    // Clamp so the frame always covers the viewport (no black void).\r\n" +
        "    zx = Math.min(0, Math.max(zx, W * (1 - zs)));\r\n" +
        "    zy = Math.min(0, Math.max(zy, H * (1 - zs)));\r\n" +
        "    if (zs === 1) {\r\n" +
        "      zx = 0; zy = 0;\r\n" +
        "      video.style.transform = '';\r\n" +
        "      if (ind) { ind.remove(); ind = null; }\r\n" +
        "      return;\r\n" +
        "    }\r\n" +
        "    video.style.transform = 'translate(' + zx + 'px,' + zy + 'px) scale(' + zs + ')';\r\n" +
        "    if (!ind) { ind = document.createElement('div'); ind.className = 'dz-ind'; host.appendChild(ind); }\r\n" +
        "    ind.textContent = zs.toFixed(1) + 'x';\r\n" +
        "  }\r\n" +
        "  video.addEventListener('wheel', function (e) {\r\n" +
        "    e.preventDefault();\r\n" +
        "    var r = hostRect();\r\n" +
        "    var px = e.clientX - r.left, py = e.clientY - r.top;\r\n" +
        "    var ns = Math.min(MAX_SCALE, Math.max(1, zs * (e.deltaY < 0 ? 1.25 : 0.8)));\r\n" +
        "    if (ns === zs) { return; }\r\n" +
        "    // Keep the content point under the cursor under the cursor.\r\n" +
        "    zx = px - ((px - zx) * (ns / zs));\r\n" +
        "    zy = py - ((py - zy) * (ns / zs));\r\n" +
        "    zs = ns;\r\n" +
        "    apply();\r\n" +
        "  }, { passive: false });\r\n" +
        "  video.addEventListener('contextmenu', function (e) {\r\n" +
        "    e.preventDefault();\r\n" +
        "    zs = 1;\r\n" +
        "    apply();\r\n" +
        "  });\r\n" +
        "  video.addEventListener('mousedown', function (e) {\r\n" +
        "    if (e.button !== 0) { return; }\r\n" +
        "    var r = hostRect();\r\n" +
        "    var sx = e.clientX - r.left, sy = e.clientY - r.top;\r\n" +
        "    var rect = null;\r\n" +
        "    function mm(ev) {\r\n" +
        "      var cx = ev.clientX - r.left, cy = ev.clientY - r.top;\r\n" +
        "      if (!rect) {\r\n" +
        "        // Not a drag yet: a plain click (native controls, selection)\r\n" +
        "        // must pass through untouched.\r\n" +
        "        if (Math.abs(cx - sx) < 6 && Math.abs(cy - sy) < 6) { return; }\r\n" +
        "        rect = document.createElement('div');\r\n" +
        "        rect.className = 'dz-rect';\r\n" +
        "        host.appendChild(rect);\r\n" +
        "      }\r\n" +
        "      ev.preventDefault();\r\n" +
        "      rect.style.left = Math.min(sx, cx) + 'px';\r\n" +
        "      rect.style.top = Math.min(sy, cy) + 'px';\r\n" +
        "      rect.style.width = Math.abs(cx - sx) + 'px';\r\n" +
        "      rect.style.height = Math.abs(cy - sy) + 'px';\r\n" +
        "    }\r\n" +
        "    function mu() {\r\n" +
        "      document.removeEventListener('mousemove', mm);\r\n" +
        "      document.removeEventListener('mouseup', mu);\r\n" +
        "      if (!rect) { return; }\r\n" +
        "      var rx = parseFloat(rect.style.left), ry = parseFloat(rect.style.top);\r\n" +
        "      var rw = parseFloat(rect.style.width), rh = parseFloat(rect.style.height);\r\n" +
        "      rect.remove();\r\n" +
        "      if (!(rw >= 12 && rh >= 12)) { return; }   // too small to mean \"zoom here\"\r\n" +
        "      var W = r.width, H = r.height;\r\n" +
        "      var ns = Math.min(MAX_SCALE, zs * Math.min(W / rw, H / rh));\r\n" +
        "      // Box centre in CONTENT coordinates, then centre it at the new scale.\r\n" +
        "      var cxv = ((rx + (rw / 2)) - zx) / zs;\r\n" +
        "      var cyv = ((ry + (rh / 2)) - zy) / zs;\r\n" +
        "      zx = (W / 2) - (cxv * ns);\r\n" +
        "      zy = (H / 2) - (cyv * ns);\r\n" +
        "      zs = ns;\r\n" +
        "      apply();\r\n" +
        "    }\r\n" +
        "    document.addEventListener('mousemove', mm);\r\n" +
        "    document.addEventListener('mouseup', mu);\r\n" +
        "  });\r\n" +
        "}";
}
