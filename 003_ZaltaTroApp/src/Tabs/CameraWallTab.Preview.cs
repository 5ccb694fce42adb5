/*
 * Generates the full HTML, CSS and script for a paged live camera wall as one string, with the
 * camera list and grid size fixed at build time. In the page, a set of grid cells is created once
 * and re-pointed on every page turn. Each cell plays its camera's HLS stream through hls.js or
 * native playback, shows a labeled offline cell, or shows a "No camera" placeholder. A stream is
 * marked good only after a pixel probe finds detail and motion within a ten-second deadline.
 * Failed streams back off and retry on their own, and the page talks to the hosting WebView2 app
 * through posted messages and window functions the app calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZaltaTro.App.Tabs;

public partial class CameraWallTab
{
    /// <summary>
    /// Static and stateless: each call returns a new page, so a re-render simply replaces the
    /// document. Tile order decides placement, with tile k on page floor(k / size) in cell k %
    /// size. For example, 20 tiles at a 9-split give three pages; tiles 18 and 19 land on the last
    /// page, and its other seven cells render as "No camera". The page posts 'wall-drop' (with the
    /// absolute tile index as slot), 'fullscreen-stream' and 'h264-fallback' messages. It also
    /// exposes window.__setTileStreamUrl, window.__applyH264Fallback and window.__spotlightCamera
    /// for the host app to call.
    /// </summary>
    internal static string BuildLiveWallHtml(
        IReadOnlyList<LiveWallTile> tiles, int pageSize)
    {
        // Clamping to at least 1 keeps PAGE_SIZE non-zero in the script, where it divides
        // tiles.length to get PAGE_COUNT and sets how many cells are built; a page size of 0 or a
        // negative one becomes a one-tile wall. The column count is the ceiling of the square
        // root, except for the 8-split. For example, 64 gives 8 columns, 9 gives 3, 10 gives 4
        // (three rows, the last holding two) and 1 gives 1. An 8-split is forced to 4 columns so
        // the 3x3 first cell leaves one column and one row for the other seven.
        var size = Math.Max(1, pageSize);
        // 8-split (operator 2026-09-05): an 8-way split is the classic
        // control-room 1+7 arrangement, not a 3x3-with-a-hole. The page's
        // FIRST cell spans 3x3 and the seven remaining cells fill an L
        // (right column + bottom row). Both the streaming wall and the
        // drag-drop re-render path go through this method, so the two can
        // never disagree about the layout.
        var cols = size == 8 ? 4 : (int)Math.Ceiling(Math.Sqrt(size));
        var tileData = JsonSerializer.Serialize(tiles.Select(t => new
        {
            t.DeviceId, t.Name, t.StreamUrl, t.Status, t.Available, t.Reason,
        }));

        // In this verbatim interpolated string, doubled braces emit the literal braces that CSS
        // rules and JavaScript blocks need, and doubled quotes emit one quote. Single-brace holes
        // insert cols into the grid template, tileData and size into the script constants, and
        // CameraDragPayloadPrefix into the drop handler's prefix check and substring length. The
        // digital-zoom CSS and the attachDigitalZoom function are spliced in as raw string
        // literals, so their braces are written singly. Backslash escapes inside the script reach
        // the page as typed and are decoded by JavaScript, because a verbatim string does not
        // process backslashes.
        return $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <style>
    html, body {{ margin: 0; padding: 0; background: #000; color: #fff; font-family: Segoe UI, sans-serif; height: 100%; }}
    /* The pager is a sibling of the wall, not an overlay on it: an overlay
       would cover a tile, and at 8x8 every tile is small enough that losing
       one to chrome is losing a camera. body therefore becomes the column
       flexbox and the wall takes the remaining height. */
    body {{ display: flex; flex-direction: column; }}
    .pager {{ display: none; align-items: center; gap: 12px; padding: 6px 10px; background: #111; border-bottom: 1px solid #333; font-size: 12px; flex: 0 0 auto; }}
    .pager button {{ background: #222; color: #fff; border: 1px solid #444; border-radius: 4px; padding: 4px 12px; font-size: 12px; cursor: pointer; }}
    .pager button:disabled {{ opacity: .4; cursor: default; }}
    /* Auto-tour on/off is signalled on the button itself:
       a running timer with
       no visible state is indistinguishable from a dead one, so the button
       IS the indicator -- amber-green when touring, plain when stopped. */
    .pager button.on {{ background: #1f7a3d; border-color: #2ecc71; }}
    .pager select {{ background: #222; color: #fff; border: 1px solid #444; border-radius: 4px; padding: 3px 6px; font-size: 12px; cursor: pointer; }}
    .pagemeta {{ color: #888; }}
    /* grid-auto-rows: 1fr forces equal row heights. Without it the rows size
       to content, and a page whose last row is short (57 cameras at 64/page)
       renders the filled rows tall and the part-empty row squat. min-height:0
       is what lets a grid actually shrink inside a flex parent. */
    .wall {{ position: relative; flex: 1 1 auto; min-height: 0; display: grid; grid-template-columns: repeat({cols}, minmax(0, 1fr)); grid-auto-rows: 1fr; gap: 6px; padding: 6px; box-sizing: border-box; }}
    .tile {{ position: relative; background: #111; border: 1px solid #333; overflow: hidden; }}
    /* adaptive_fit:
       object-fit: contain, not cover. A camera stream and its tile rarely
       share an aspect ratio; cover fills the tile by CROPPING (a 16:9 stream
       in a squarish 8x8 tile loses the top and bottom of frame -- exactly the
       coverage an operator is watching for), while contain shows the WHOLE
       frame and letterboxes/pillarboxes the remainder. Neither stretches, but
       only contain is non-lossy. The black bars are the tile background. */
    .tile video {{ width: 100%; height: 100%; background: #000; object-fit: contain; }}
    .label {{ position: absolute; left: 6px; right: 6px; bottom: 6px; background: rgba(0,0,0,.65); padding: 3px 6px; border-radius: 4px; font-size: 11px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }}
    /* The pixel-probe note sits ABOVE the camera-name label, not on top of it.
       Without this rule it inherits only .label, which pins bottom: 8px -- the same
       spot the camera-name label already occupies, so the two lines overlap.
       Caught 2026-09-11 by reading the CSS: 'pixelnote' appeared once (the className
       assignment) and zero times as a rule; the positive control in the same grep
       found .reason and .retry declared once each, so that zero was real.
       The three-arm browser harness did not cover it: it extracts sampleFrame and
       probePixels as FUNCTIONS, and never renders this page's stylesheet. */
    .pixelnote {{ bottom: 34px; background: rgba(120,80,0,.75); }}
    .overlay {{ position: absolute; inset: 0; display: flex; flex-direction: column; align-items: center; justify-content: center; gap: 8px; text-align: center; padding: 12px; box-sizing: border-box; background: rgba(0,0,0,.72); font-size: 12px; }}
    .overlay.hidden {{ display: none; }}
    /* Offline / failed-start cell: a solid, clearly-labeled state, NOT a
       spinner (a spinner reads as ""connecting"" and this is terminal) and
       NOT a black hole. Amber reason line makes the status legible at 8x8. */
    .overlay.unavailable {{ background: rgba(28,28,30,.92); }}
    .overlay.unavailable .reason {{ color: #ffcc66; }}
    /* Empty grid slot (adaptive_fit): fewer cameras than the page has slots
       (e.g. 11 online in a 64-slot page) leaves slots with no camera. Those
       render as a LABELED placeholder -- NOT a black hole. The 2026-09-21 real
       test showed 54 unlabeled black cells at a 64-split with 11 online,
       indistinguishable from a camera that failed to paint. Muted grey (no
       amber) so an unassigned slot reads as ""no camera here"" and is NOT
       confused with .overlay.unavailable (""a camera that went offline""). It
       reuses the same overlay/reason/detail structure so the two share one
       visual language rather than fighting each other. */
    .overlay.empty {{ background: rgba(20,20,22,.92); }}
    .overlay.empty .reason {{ color: #8a8a8a; }}
    .overlay.empty .detail {{ color: #666; }}
    .reason {{ font-size: 13px; font-weight: 600; }}
    .detail {{ color: #bbb; word-break: break-all; max-width: 100%; }}
    /* Auto-reconnect status line:
       a failed tile re-attempts on a backoff, and the countdown must be
       VISIBLE -- a silent reconnect is indistinguishable from a dead tile. */
    .detail.retrying {{ color: #ffcc66; font-weight: 600; }}
    .retry {{ background: #2d6cdf; color: #fff; border: 0; border-radius: 4px; padding: 6px 14px; font-size: 12px; cursor: pointer; }}
    .spinner {{ width: 22px; height: 22px; border: 3px solid #444; border-top-color: #aaa; border-radius: 50%; animation: spin 1s linear infinite; }}
    @keyframes spin {{ to {{ transform: rotate(360deg); }} }}
    /* Tile fullscreen: an
       operator double-clicks a tile (or its maximize button) to make ONE
       camera fill the whole wall viewport; Esc or the close control returns
       to the grid at the same page. CLIENT-ONLY: it enlarges the tile's
       EXISTING stream in place -- same host, same <video>, same hls session,
       so no teardown / no re-fetch, and the video (contain-fit), the label and
       the offline/failed overlay + Retry are all preserved unchanged. The
       fullscreened tile is positioned absolute over the wall (hence .wall's
       position: relative) and its siblings are hidden; no host is re-pointed,
       so paging state is untouched. */
    .maxbtn {{ position: absolute; top: 6px; right: 6px; z-index: 3; width: 24px; height: 24px; padding: 0; font-size: 13px; line-height: 1; color: #fff; background: rgba(0,0,0,.55); border: 1px solid #555; border-radius: 4px; cursor: pointer; }}
    .maxbtn:hover {{ background: rgba(0,0,0,.85); }}
    .wall.fs-active .tile {{ display: none; }}
    .wall.fs-active .tile.fs {{ display: block; position: absolute; inset: 0; z-index: 2; border: 0; }}
    .wall.fs-active .maxbtn {{ display: none; }}
    .fsclose {{ position: absolute; top: 10px; right: 10px; z-index: 5; display: none; padding: 6px 12px; font-size: 13px; color: #fff; background: rgba(0,0,0,.7); border: 1px solid #666; border-radius: 4px; cursor: pointer; }}
    .fsclose:hover {{ background: rgba(0,0,0,.92); }}
    .wall.fs-active .fsclose {{ display: block; }}
    /* Per-tile health badge:
       a compact, semantic-color dot an operator reads at a glance -- good (up),
       warn (reconnecting), bad (down/unavailable). It is DERIVED from the state
       the wall already computes (Available/Reason, the connect/verify/retry
       lifecycle) -- there is NO new health poll and NO new endpoint. It sits in
       the top-LEFT corner (the maximize button owns top-right) at z-index 4,
       ABOVE the offline/empty overlay, so a down camera shows BOTH its red badge
       AND its labeled unavailable overlay: the badge augments the overlay, it
       never replaces or hides it (the overlay's reason text is centered; a 14px
       corner dot does not cover it). Semantic colors, deliberately NOT tied to
       any accent color. pointer-events:none so it never eats a click meant for
       the tile (double-click fullscreen, Retry). */
    .badge {{ position: absolute; top: 6px; left: 6px; z-index: 4; min-width: 14px; height: 14px; box-sizing: border-box; padding: 0 3px; border-radius: 8px; border: 1px solid rgba(0,0,0,.5); box-shadow: 0 0 3px rgba(0,0,0,.55); display: flex; align-items: center; justify-content: center; font-size: 9px; font-weight: 700; line-height: 1; color: #06210f; pointer-events: none; }}
    .badge.good {{ background: #2ecc71; }}
    .badge.warn {{ background: #ffcc66; color: #3a2a00; }}
    .badge.bad {{ background: #e74c3c; color: #2a0000; }}
    /* Digital zoom (AirCam64 II parity): drag box + zoom indicator.
       Shared with LiveViewWindow's two player pages via DigitalZoomHtml.
       .dz-ind sits at right:36px so it never covers the 24px maximize
       button that owns the tile's top-right corner. */
    {"""
.dz-rect { position: absolute; z-index: 6; border: 1px dashed #2ecc71; background: rgba(46,204,113,.12); pointer-events: none; }
.dz-ind { position: absolute; top: 6px; right: 36px; z-index: 4; background: rgba(0,0,0,.6); color: #2ecc71; font-size: 11px; padding: 2px 6px; border-radius: 4px; pointer-events: none; }
"""}
    /* Drag-to-tile: the cell under a camera drag lights up so
       the operator can see exactly which tile the drop will claim.
       outline (not border) so the tile's geometry never shifts. */
    .tile.droptarget {{ outline: 2px solid #2d6cdf; outline-offset: -2px; }}
    /* AW013: Ctrl+drag preview -- dashed green instead of the
       plain-move's solid blue, so ""this will COPY the camera
       here, not move it"" is visible before the drop lands. */
    .tile.droptarget.duplicatetarget {{ outline: 2px dashed #2ecc71; outline-offset: -2px; }}
  </style>
</head>
<body>
  <div class=""pager"" id=""pager"">
    <button id=""prev"" type=""button"">&#8249; Prev</button>
    <span id=""pageind"">1/1</span>
    <button id=""next"" type=""button"">Next &#8250;</button>
    <button id=""tour"" type=""button"" title=""Auto-tour: cycle pages hands-free"">&#9654; Tour</button>
    <select id=""dwell"" title=""Tour dwell (seconds per page)"">
      <option value=""5"">5s</option>
      <option value=""10"" selected>10s</option>
      <option value=""15"">15s</option>
      <option value=""30"">30s</option>
    </select>
    <span id=""pagemeta"" class=""pagemeta""></span>
  </div>
  <div id=""wall"" class=""wall""></div>
  <script src=""https://appassets.local/hls.min.js""></script>
  <script>
    // A tile must not be allowed to sit in ""connecting"" forever. Ten
    // seconds is the acceptance criterion, and it is enforced here
    // rather than hoped for: whatever the network or hls.js does, the
    // timer fires and the tile becomes an error with a reason.
    const HARD_TIMEOUT_MS = 10000;
    // Semantic-layer check: any automated check passes (200 OK, content-type OK,
    // length OK, decodes OK, resolution OK); the only thing that tells them apart is
    // the PIXELS. Four online cameras returned a uniform grey JPEG, mean luma exactly
    // 130.0 and stddev near zero, and the detector honestly reported zero objects.
    // A 'playing' event is a FORMAT-layer signal: it fires for a blank wall and for a
    // frozen frame exactly as it fires for real moving video.
    const PIXEL_SAMPLE_MS = 600;     // gap between samples
    const PIXEL_SAMPLES = 3;
    // The comment here used to read ""3 samples fit inside the 10s budget"". That is not a
    // property of these constants -- it is an assumption about the network stated as one.
    // A full probe costs (PIXEL_SAMPLES - 1) * PIXEL_SAMPLE_MS = 1200ms and it starts when
    // 'playing' fires, not when the tile does, so it only fits if 'playing' arrives by
    // t=8800ms. Measured 2026-09-11 by running this emitted script under a virtual clock:
    // 'playing' at 8799ms => verified; at 8801ms => fail('No video after 10s') on a tile
    // whose <video> had genuinely started. The probe is therefore bounded below by the SAME
    // deadline the hard timer enforces: it stops sampling rather than overrun it.
    const PROBE_MARGIN_MS = 250;     // readback + evaluation headroom inside the deadline
    const UNIFORM_STDDEV_MAX = 2.0;  // below this the frame carries no detail at all
    const PIXEL_PROBE_EDGE = 32;     // downscale before readback: we want statistics, not an image
    const tiles = {tileData};
    const wall = document.getElementById('wall');
    // PAGE_SIZE is the split mode. It bounds how many decoders exist at
    // once; tiles.length bounds how many cameras the wall can reach.
    const PAGE_SIZE = {size};
    const PAGE_COUNT = Math.max(1, Math.ceil(tiles.length / PAGE_SIZE));
    // A live HLS stream accumulates back-buffer forever by default, which
    // is survivable at 9 tiles and is not at 64: test-rig-4 measured a
    // 64-tile hold growing about 570MB/min on default settings (2026-09-05,
    // cd94fc6a). Bounding the buffers makes a held page plateau instead of
    // climb. This is the half of the problem paging does NOT solve, because
    // a user who never presses Next never triggers a teardown.
    const HLS_CONFIG = {{ maxBufferLength: 6, maxMaxBufferLength: 6, backBufferLength: 0, liveBackBufferLength: 0 }};

    // Auto-reconnect backoff.
    // A tile whose stream fails re-attempts ON ITS OWN, so a camera that
    // recovers (NVR reboot, transient 502, network blip) comes back without
    // the user clicking Retry -- Blue Iris / Frigate reconnect-loop parity.
    // Exponential 1,2,4,8,16,32 seconds, then capped at 60s so a permanently
    // dead camera settles into one attempt/min instead of hammering forever.
    // The attempt count lives on the HOST element (host.__retryAttempt), not
    // in startTile's closure, because each re-attempt re-enters startTile with
    // fresh locals; a successful verified() resets it to 0.
    const RETRY_BACKOFF_MS = [1000, 2000, 4000, 8000, 16000, 32000, 60000];

    // Digital zoom (AirCam64 II parity): wheel zoom at cursor,
    // left-drag a box to zoom to it, right-click resets to 1x.
    // Defined once here (DigitalZoomHtml.Script), attached per tile in
    // startTile on the freshly created <video> -- the video element is
    // re-created on every retry/page turn, so handlers never stack.
    {"""
function attachDigitalZoom(host, video) {
  var zs = 1, zx = 0, zy = 0;   // scale, translate (px, host space)
  // MAX_SCALE: 10x of a 1080p stream is ~100 source px filling the
  // viewport -- already past useful; beyond it is mush.
  var MAX_SCALE = 10;
  var ind = null;
  video.style.transformOrigin = '0 0';
  video.title = '滾輪縮放 · 拖框放大 · 右鍵還原 / wheel zoom · drag-box zoom · right-click reset';
  function hostRect() { return host.getBoundingClientRect(); }
  function apply() {
    var r = hostRect(), W = r.width, H = r.height;
    zs = Math.min(Math.max(zs, 1), MAX_SCALE);
    // Clamp so the frame always covers the viewport (no black void).
    zx = Math.min(0, Math.max(zx, W * (1 - zs)));
    zy = Math.min(0, Math.max(zy, H * (1 - zs)));
    if (zs === 1) {
      zx = 0; zy = 0;
      video.style.transform = '';
      if (ind) { ind.remove(); ind = null; }
      return;
    }
    video.style.transform = 'translate(' + zx + 'px,' + zy + 'px) scale(' + zs + ')';
    if (!ind) { ind = document.createElement('div'); ind.className = 'dz-ind'; host.appendChild(ind); }
    ind.textContent = zs.toFixed(1) + 'x';
  }
  video.addEventListener('wheel', function (e) {
    e.preventDefault();
    var r = hostRect();
    var px = e.clientX - r.left, py = e.clientY - r.top;
    var ns = Math.min(MAX_SCALE, Math.max(1, zs * (e.deltaY < 0 ? 1.25 : 0.8)));
    if (ns === zs) { return; }
    // Keep the content point under the cursor under the cursor.
    zx = px - ((px - zx) * (ns / zs));
    zy = py - ((py - zy) * (ns / zs));
    zs = ns;
    apply();
  }, { passive: false });
  video.addEventListener('contextmenu', function (e) {
    e.preventDefault();
    zs = 1;
    apply();
  });
  video.addEventListener('mousedown', function (e) {
    if (e.button !== 0) { return; }
    var r = hostRect();
    var sx = e.clientX - r.left, sy = e.clientY - r.top;
    var rect = null;
    function mm(ev) {
      var cx = ev.clientX - r.left, cy = ev.clientY - r.top;
      if (!rect) {
        // Not a drag yet: a plain click (native controls, selection)
        // must pass through untouched.
        if (Math.abs(cx - sx) < 6 && Math.abs(cy - sy) < 6) { return; }
        rect = document.createElement('div');
        rect.className = 'dz-rect';
        host.appendChild(rect);
      }
      ev.preventDefault();
      rect.style.left = Math.min(sx, cx) + 'px';
      rect.style.top = Math.min(sy, cy) + 'px';
      rect.style.width = Math.abs(cx - sx) + 'px';
      rect.style.height = Math.abs(cy - sy) + 'px';
    }
    function mu() {
      document.removeEventListener('mousemove', mm);
      document.removeEventListener('mouseup', mu);
      if (!rect) { return; }
      var rx = parseFloat(rect.style.left), ry = parseFloat(rect.style.top);
      var rw = parseFloat(rect.style.width), rh = parseFloat(rect.style.height);
      rect.remove();
      if (!(rw >= 12 && rh >= 12)) { return; }   // too small to mean "zoom here"
      var W = r.width, H = r.height;
      var ns = Math.min(MAX_SCALE, zs * Math.min(W / rw, H / rh));
      // Box centre in CONTENT coordinates, then centre it at the new scale.
      var cxv = ((rx + (rw / 2)) - zx) / zs;
      var cyv = ((ry + (rh / 2)) - zy) / zs;
      zx = (W / 2) - (cxv * ns);
      zy = (H / 2) - (cyv * ns);
      zs = ns;
      apply();
    }
    document.addEventListener('mousemove', mm);
    document.addEventListener('mouseup', mu);
  });
}
"""}
    function backoffForAttempt(attempt) {{
      const i = Math.min(Math.max(attempt, 1) - 1, RETRY_BACKOFF_MS.length - 1);
      return RETRY_BACKOFF_MS[i];
    }}

    // Map a backend HTTP status the stream reported into a human-readable reason
    // AND whether retrying can ever change the outcome.
    // Before this, the overlay showed only hls.js's raw string
    // (""manifestLoadError (503)""), which tells a viewer nothing. The `terminal`
    // flag is the other half: 503 (capacity) and 502 (detection) clear on their
    // own, so they auto-retry; 415 (unsupported codec) does NOT change on its own,
    // so retrying just burns cycles -- it goes to a terminal state with a manual
    // Retry button only. Unknown codes fall through to the raw hls.js detail so
    // nothing is swallowed (an unmapped real error must stay visible).
    //
    // codecFallback: 415/501 both mean
    // ""this camera's HEVC/H.265 stream cannot be decoded here"" -- the one failure
    // shape a manual Retry genuinely cannot fix (the camera's own encoder setting
    // has to change), so fail() offers a second recovery action for exactly these
    // two codes: switch the NVR channel's stream to H.264, mirroring the website's
    // requestH265Fallback() (CameraWall.vue). Every other terminal/non-terminal
    // code leaves this undefined -- unchanged behaviour for everything that isn't
    // a codec mismatch.
    function codeToReason(code, fallback) {{
      switch (code) {{
        case 503: return {{ reason: '\u5df2\u9054\u540c\u6642\u89c0\u770b\u4e0a\u9650 / Viewer limit reached', terminal: false }};
        case 502: return {{ reason: '\u4e32\u6d41\u5075\u6e2c\u5931\u6557 / Stream detection failed', terminal: false }};
        case 415: return {{ reason: '\u6b64\u76f8\u6a5f\u683c\u5f0f\u4e0d\u652f\u63f4 / Camera format not supported', terminal: true, codecFallback: true }};
        case 501: return {{ reason: '\u6b64\u76f8\u6a5f\u683c\u5f0f\u4e0d\u652f\u63f4 / Camera format not supported', terminal: true, codecFallback: true }};
        default:  return {{ reason: fallback, terminal: false }};
      }}
    }}

    // The playlist URL carries an auth token. Show enough to identify
    // the stream and nothing that could be replayed from a screenshot.
    function maskUrl(raw) {{
      try {{
        const u = new URL(raw);
        if (u.username || u.password) {{ u.username = '***'; u.password = ''; }}
        for (const key of [...u.searchParams.keys()]) {{
          if (/token|auth|key|sig|cred|pass/i.test(key)) {{ u.searchParams.set(key, '***'); }}
        }}
        return u.toString();
      }} catch (e) {{
        return String(raw).replace(/([?&](?:token|auth|key|sig|cred|pass)[^=]*=)[^&]*/gi, '$1***');
      }}
    }}

    // Destroying a tile has to be reachable from OUTSIDE startTile, because
    // paging away is not a failure and must not go through fail(): fail()
    // paints a Retry button on a tile nobody is looking at. The handle lives
    // on the host element so the pager needs to know nothing about closures.
    function teardownHost(host) {{
      // A scheduled auto-reconnect must die with the tile: paging away is not
      // a failure, and a pending host.__retryTimer would otherwise fire
      // startTile on a cell nobody is looking at (and on the wrong page's
      // camera, since hosts are reused across pages).
      if (host && host.__retryTimer) {{
        clearTimeout(host.__retryTimer);
        host.__retryTimer = null;
      }}
      if (host && host.__teardown) {{
        try {{ host.__teardown(); }} catch (e) {{ /* already gone */ }}
        host.__teardown = null;
      }}
    }}

    // Per-tile health badge.
    // One dot per tile whose semantic color is DERIVED from the state the wall
    // already tracks -- good=up, warn=reconnecting, bad=down/unavailable -- with
    // NO new health poll and NO new endpoint. It is a direct child of the host at
    // z-index 4, so it rides ABOVE the offline/empty overlay without covering the
    // centered reason text: the badge augments the overlay, it does not replace
    // it. startTile/renderEmptyCell wipe host.innerHTML, so this re-creates the
    // dot each render (no stale badge survives a page turn or retry).
    const BADGE_GLYPH = {{ good: '\u2713', warn: '\u21ba', bad: '\u2717' }};  // check / reconnect-arrow / cross
    function applyBadge(host, state, title) {{
      if (!host) {{ return; }}
      let b = host.querySelector(':scope > .badge');
      if (!b) {{
        b = document.createElement('div');
        b.className = 'badge';
        host.appendChild(b);
      }}
      b.className = 'badge ' + state;
      b.textContent = BADGE_GLYPH[state] || '';
      b.title = title || state;
    }}

    function startTile(tile, host) {{
      // Retry used to re-enter here while the previous hls.js instance was
      // still attached: innerHTML = '' drops the <video> from the DOM but
      // does not stop the decoder feeding it. Tearing down first fixes that
      // path too, which is why this call is here and not only in showPage.
      teardownHost(host);
      host.innerHTML = '';

      // Offline / failed-start cameras have no stream to play. Render a
      // LABELED cell -- name + status + reason -- rather than handing an
      // empty URL to hls.js (which spins ""Connecting..."" for 10s then
      // fails, indistinguishable on a screenshot from a real connect) or
      // dropping the tile (a black hole in the grid). No spinner here on
      // purpose: a spinner reads as ""connecting"", and this state is terminal.
      if (tile.Available === false) {{
        const label = document.createElement('div');
        label.className = 'label';
        label.textContent = tile.Name + ' \u00b7 ' + tile.Status;
        host.appendChild(label);
        const overlay = document.createElement('div');
        overlay.className = 'overlay unavailable';
        const r = document.createElement('div'); r.className = 'reason';
        r.textContent = tile.Name + ' \u00b7 ' + (tile.Reason || 'Unavailable');
        overlay.appendChild(r);
        const d = document.createElement('div'); d.className = 'detail';
        d.textContent = tile.Status;
        overlay.appendChild(d);
        host.appendChild(overlay);
        // Health badge: this tile has no stream (offline / stream-unavailable /
        // removed) -- a terminal DOWN state, so bad (red). Appended ALONGSIDE the
        // labeled overlay above (not instead of it): the overlay still carries the
        // reason, the badge is the at-a-glance color.
        applyBadge(host, 'bad', tile.Name + ' \u00b7 ' + (tile.Reason || tile.Status || 'Offline'));
        return;
      }}

      const video = document.createElement('video');
      video.autoplay = true; video.muted = true; video.controls = true; video.playsInline = true;
      host.appendChild(video);
      // Digital zoom rides on this tile's video. Presentation-layer
      // only: the HLS session, the pixel probe (drawImage reads the
      // MEDIA, not the transformed layout) and the retry lifecycle
      // are all untouched by the transform.
      attachDigitalZoom(host, video);

      const label = document.createElement('div');
      label.className = 'label';
      label.textContent = tile.Name + ' \u00b7 ' + tile.Status;
      host.appendChild(label);

      const overlay = document.createElement('div');
      overlay.className = 'overlay';
      host.appendChild(overlay);

      // Health badge starts good: this is an ONLINE camera the server handed a
      // live session for. The connect/verify/retry lifecycle below keeps it
      // honest -- fail() downgrades it to warn (reconnecting), verified() confirms
      // good. Painting it now (not only after verify) means the badge is present
      // from the first frame, so a static render shows online=good immediately.
      applyBadge(host, 'good', tile.Name + ' \u00b7 Online');

      let settled = false;
      let probing = false;
      let hls = null;
      // One clock for both bounds. The hard timer and the pixel probe must not be able to
      // disagree about when the ten seconds are up; that disagreement WAS the defect.
      const deadline = Date.now() + HARD_TIMEOUT_MS;

      function connecting() {{
        overlay.className = 'overlay';
        overlay.innerHTML = '';
        const s = document.createElement('div'); s.className = 'spinner'; overlay.appendChild(s);
        const t = document.createElement('div'); t.textContent = 'Connecting\u2026'; overlay.appendChild(t);
      }}

      // One terminal function for every failure path, so a timeout, an
      // hls.js error and a native <video> error cannot end up looking
      // different to the user or to whoever reads a screenshot.
      // `terminal` (default false) means retrying cannot change the outcome
      // (e.g. 415 unsupported codec): go to a down state with a MANUAL Retry
      // button but NO scheduled auto-retry. 503/502 and every legacy caller
      // leave it falsy, so they keep the reconnecting/auto-retry behaviour.
      // `codecFallback` (default false/undefined) adds a SECOND recovery action
      // next to Retry -- see codeToReason's doc comment for why 415/501 are the
      // only codes that ever set it.
      function fail(reason, code, terminal, codecFallback) {{
        if (settled) {{ return; }}
        settled = true;
        clearTimeout(timer);
        if (hls) {{ try {{ hls.destroy(); }} catch (e) {{ /* already gone */ }} hls = null; }}
        overlay.className = 'overlay';
        overlay.innerHTML = '';
        const r = document.createElement('div'); r.className = 'reason';
        r.textContent = tile.Name + ' \u00b7 ' + reason + (code ? ' (' + code + ')' : '');
        overlay.appendChild(r);
        if (terminal) {{
          // Permanent error: the codec will not change on its own, so an auto-retry
          // loop just burns cycles. Badge -> bad (down), and the status line says so
          // explicitly -- this is a DISTINGUISHABLE state, not a spinner or a black
          // tile. The manual Retry button below still lets the user force an attempt
          // if the upstream situation changed.
          applyBadge(host, 'bad', tile.Name + ' \u00b7 ' + reason);
          const tl = document.createElement('div'); tl.className = 'detail terminal';
          tl.textContent = 'Not retrying automatically \u00b7 press Retry to try again';
          overlay.appendChild(tl);
          if (codecFallback) {{
            // The camera's own H.265 encoder setting -- not the network, not this
            // app -- is why Retry alone cannot recover from this one. Posted to the
            // host app, which owns the HTTP client that can actually change it
            // (see HandleH264FallbackRequestAsync); window.__applyH264Fallback
            // below is how the result comes back. Guarded the same way
            // onFullscreenStreamHook already is: this page is also rendered
            // outside a real WebView2 host for iron-law-6 screenshot proof, where
            // window.chrome.webview does not exist.
            const hb = document.createElement('button'); hb.className = 'retry h264-fallback';
            hb.textContent = '\u5207\u63db\u70ba H.264 / Switch to H.264';
            const hs = document.createElement('div'); hs.className = 'detail h264-fallback-status';
            hb.onclick = () => {{
              hb.disabled = true;
              hb.textContent = '\u5207\u63db\u4e2d\u2026 / Switching\u2026';
              hs.textContent = '';
              if (window.chrome && window.chrome.webview) {{
                window.chrome.webview.postMessage({{ type: 'h264-fallback', deviceId: tile.DeviceId }});
              }} else {{
                hb.disabled = false;
                hb.textContent = '\u5207\u63db\u70ba H.264 / Switch to H.264';
              }}
            }};
            overlay.appendChild(hb);
            overlay.appendChild(hs);
          }}
        }} else {{
          // Count this failure ON THE HOST so the number survives the next
          // startTile re-entry (each re-attempt has fresh closure locals).
          const attempt = (host.__retryAttempt || 0) + 1;
          host.__retryAttempt = attempt;
          const wait = backoffForAttempt(attempt);
          // Health badge -> warn (amber): the stream dropped and the tile is now in
          // the auto-retry loop, i.e. RECONNECTING (not a terminal down state -- it
          // is coming back on its own). This is the same lifecycle event that paints
          // the visible ""Reconnecting..."" line below; the badge is its glanceable form.
          applyBadge(host, 'warn', tile.Name + ' \u00b7 Reconnecting (attempt ' + attempt + ')');
          // Make the reconnect VISIBLE -- not silent. This is the line that
          // tells a viewer the tile is coming back on its own, and it is what
          // the acceptance criterion (""Reconnecting... (attempt N)"") checks.
          const rc = document.createElement('div'); rc.className = 'detail retrying';
          rc.textContent = 'Reconnecting\u2026 (attempt ' + attempt + ', next try in ' + Math.round(wait / 1000) + 's)';
          overlay.appendChild(rc);
          // The automatic re-attempt. Handle lives on host so teardownHost
          // (paging away, or a manual Retry now) cancels it.
          host.__retryTimer = setTimeout(function () {{
            host.__retryTimer = null;
            startTile(tile, host);
          }}, wait);
        }}
        const d = document.createElement('div'); d.className = 'detail';
        d.textContent = maskUrl(tile.StreamUrl);
        overlay.appendChild(d);
        // Manual retry stays: it lets the user skip the backoff
        // wait. It cancels the scheduled auto-attempt first so the two paths
        // cannot both fire startTile.
        const b = document.createElement('button'); b.className = 'retry'; b.textContent = 'Retry now';
        b.onclick = () => {{
          if (host.__retryTimer) {{ clearTimeout(host.__retryTimer); host.__retryTimer = null; }}
          startTile(tile, host);
        }};
        overlay.appendChild(b);
      }}

      // Format-layer success only. It starts the pixel probe rather than declaring the
      // tile good, because 'playing' cannot tell a real picture from a uniform grey one
      // or from a frozen one.
      function playing() {{
        if (settled || probing) {{ return; }}
        probing = true;
        probePixels();
      }}

      // Terminal success. Separate from playing() so the only way to reach it is through
      // a pixel sample that actually carried detail.
      function verified(note) {{
        if (settled) {{ return; }}
        settled = true;
        clearTimeout(timer);
        // Recovery: the camera came back, so the backoff resets to 1s. The
        // NEXT failure starts a fresh 1,2,4,... ladder instead of resuming
        // at 60s -- a camera that blips once should not be punished for it.
        host.__retryAttempt = 0;
        // Health badge -> good (green): the stream verified with real, moving
        // pixels. This is the ONLY path that confirms good after a probe, so a
        // camera that is merely ""playing"" a frozen/grey frame never reaches it
        // (it goes through fail()'s warn instead).
        applyBadge(host, 'good', tile.Name + ' \u00b7 Online');
        overlay.className = 'overlay hidden';
        if (note) {{
          const n = document.createElement('div');
          n.className = 'label pixelnote';
          n.textContent = note;
          host.appendChild(n);
        }}
      }}

      // Returns {{ stddev, signature }} for a downscaled frame, or null when the pixels
      // cannot be read at all.
      // The null case matters: a cross-origin stream taints the canvas and getImageData
      // throws. 'I could not measure' is NOT the same state as 'I measured and it was
      // blank' -- they need opposite treatment, so they must not share a return value.
      function sampleFrame() {{
        if (!video.videoWidth || !video.videoHeight) {{ return null; }}
        try {{
          const c = document.createElement('canvas');
          c.width = PIXEL_PROBE_EDGE; c.height = PIXEL_PROBE_EDGE;
          const ctx = c.getContext('2d', {{ willReadFrequently: true }});
          ctx.drawImage(video, 0, 0, PIXEL_PROBE_EDGE, PIXEL_PROBE_EDGE);
          const data = ctx.getImageData(0, 0, PIXEL_PROBE_EDGE, PIXEL_PROBE_EDGE).data;
          let sum = 0, sumSq = 0, sig = 0;
          const n = PIXEL_PROBE_EDGE * PIXEL_PROBE_EDGE;
          for (let i = 0; i < data.length; i += 4) {{
            const luma = (data[i] * 0.299) + (data[i + 1] * 0.587) + (data[i + 2] * 0.114);
            sum += luma; sumSq += luma * luma;
            sig = ((sig * 31) + Math.round(luma)) % 2147483647;
          }}
          const mean = sum / n;
          return {{ stddev: Math.sqrt(Math.max(0, (sumSq / n) - (mean * mean))), signature: sig }};
        }} catch (e) {{
          return null;
        }}
      }}

      function probePixels() {{
        const samples = [];
        let unreadable = false;
        let truncated = false;
        (function takeOne() {{
          if (settled) {{ return; }}
          const one = sampleFrame();
          if (one === null) {{ unreadable = true; }} else {{ samples.push(one); }}
          if (samples.length < PIXEL_SAMPLES && !unreadable) {{
            // Schedule another sample only if it can land AND be evaluated before the
            // deadline. Overrunning it handed the tile to the hard timer, which then said
            // 'No video after 10s' about a video that was playing.
            if (Date.now() + PIXEL_SAMPLE_MS + PROBE_MARGIN_MS <= deadline) {{
              setTimeout(takeOne, PIXEL_SAMPLE_MS);
              return;
            }}
            truncated = true;
          }}
          if (unreadable || samples.length === 0) {{
            // Playing on the format layer, so refusing it would be wrong; calling it
            // verified would be a lie. Pass it, and say on the tile that the semantic
            // check did not run.
            verified('pixels unreadable \u00b7 semantic check skipped');
            return;
          }}
          if (samples.every(x => x.stddev < UNIFORM_STDDEV_MAX)) {{
            fail('Blank frame (uniform pixels, stddev ' + samples[0].stddev.toFixed(2) + ')', null);
            return;
          }}
          // Deliberately NOT run on a truncated probe. Two samples is 600ms of identical
          // pixels, which a legitimately low-framerate camera can produce; three samples is
          // 1200ms, which it cannot. Loosening the window to fit the deadline would trade
          // this fix for a new false-failure class.
          if (!truncated && samples.length > 1 && samples.every(x => x.signature === samples[0].signature)) {{
            fail('Frozen (identical frames over ' + (((samples.length - 1) * PIXEL_SAMPLE_MS) / 1000) + 's)', null);
            return;
          }}
          verified(truncated
            ? 'semantic check truncated \u00b7 ' + samples.length + ' of ' + PIXEL_SAMPLES + ' samples before the 10s deadline'
            : null);
        }})();
      }}

      connecting();
      // Two states that need opposite treatment used to share this one message. If the
      // probe is in flight the format layer already succeeded, so 'No video after 10s' is
      // false -- and on the native-HLS branch it puts a Retry button over a <video> that is
      // still playing, while on the hls.js branch fail() destroys a working stream first.
      // The probe is deadline-bounded above, so this branch should not be reachable; it is
      // kept because a stalled main thread can still push a sample past the deadline, and
      // the honest outcome for ""it played but I could not finish checking"" is the one the
      // unreadable path already takes: pass it, and say the check did not finish.
      const timer = setTimeout(
        () => (probing
          ? verified('semantic check did not finish within 10s')
          : fail('No video after 10s', null)),
        HARD_TIMEOUT_MS);
      video.addEventListener('playing', playing);
      video.addEventListener('error', () => fail('Video element error', video.error ? video.error.code : null));

      if (window.Hls && Hls.isSupported()) {{
        hls = new Hls(HLS_CONFIG);
        // The branch that did not exist before this change.
        hls.on(Hls.Events.ERROR, (evt, data) => {{
          if (!data || !data.fatal) {{ return; }}
          const code = data.response && data.response.code ? data.response.code : null;
          // Translate the backend status into a human reason and decide whether
          // it can recover. Unknown codes keep the raw hls.js detail (fallback),
          // so an unmapped real error is still shown verbatim, not swallowed.
          const info = codeToReason(code, data.details || data.type || 'Stream error');
          fail(info.reason, code, info.terminal, info.codecFallback);
        }});
        hls.loadSource(tile.StreamUrl);
        hls.attachMedia(video);
      }} else if (video.canPlayType('application/vnd.apple.mpegurl')) {{
        video.src = tile.StreamUrl;
      }} else {{
        fail('HLS not supported by this WebView', null);
      }}

      // settled = true is not cosmetic here: the pixel probe reschedules
      // itself with setTimeout and checks `settled` on entry, so without it
      // a torn-down tile keeps sampling a dead <video> once every 600ms for
      // the rest of the page's life.
      host.__teardown = function () {{
        settled = true;
        clearTimeout(timer);
        if (hls) {{ try {{ hls.destroy(); }} catch (e) {{ /* already gone */ }} hls = null; }}
        try {{ video.removeAttribute('src'); video.load(); }} catch (e) {{ /* already gone */ }}
      }};
    }}

    // Exactly PAGE_SIZE hosts are created once and then reused. Rebuilding
    // the grid on every page turn would churn PAGE_SIZE elements per click
    // and lose the CSS grid's stable geometry; reusing them means a page turn
    // is ""tear down, re-point, start again"" on a fixed set of cells.
    const cells = [];
    for (let i = 0; i < PAGE_SIZE; i++) {{
      const host = document.createElement('div');
      host.className = 'tile';
      // 8-split: the first cell is the featured ""big"" tile --
      // spanning 3x3 of the 4-column grid makes CSS auto-placement
      // put the remaining seven cells in the right column (3) and
      // the bottom row (4), the classic VMS 1+7 arrangement.
      if (PAGE_SIZE === 8 && i === 0) {{
        host.style.gridColumn = 'span 3';
        host.style.gridRow = 'span 3';
      }}
      // Fullscreen trigger:
      // double-click toggles this tile in/out of fullscreen. Bound on the HOST
      // once, so it survives the innerHTML wipes startTile/renderEmptyCell do to
      // the host's children on every page turn and retry.
      host.addEventListener('dblclick', function () {{ toggleFullscreen(i); }});
      // Drag-drop tile assignment (the ""not-yet-wired second half"" the
      // saved-views comment reserved): a row dragged out of the WPF camera
      // DataGrid lands here as an OS text drag (WebView2 external drop).
      // During dragover the payload is sealed (Chromium exposes only
      // types), so eligibility is judged by type; the id is read at drop.
      // The drop itself only POSTS the intent to the host app -- the wall
      // re-renders through the normal arrangement + restart path, so the
      // dropped camera gets the full session/probe/badge lifecycle.
      host.addEventListener('dragover', function (ev) {{
        if (ev.dataTransfer && Array.prototype.includes.call(ev.dataTransfer.types, 'text/plain')) {{
          ev.preventDefault();
          ev.dataTransfer.dropEffect = 'copy';
          host.classList.add('droptarget');
          // AW013: Ctrl held while hovering previews the
          // duplicate-drop outline (distinct from the plain
          // move/swap outline) -- re-checked every dragover tick
          // since the key can be pressed/released mid-drag.
          host.classList.toggle('duplicatetarget', ev.ctrlKey === true);
        }}
      }});
      host.addEventListener('dragleave', function () {{
        host.classList.remove('droptarget');
        host.classList.remove('duplicatetarget');
      }});
      host.addEventListener('drop', function (ev) {{
        host.classList.remove('droptarget');
        host.classList.remove('duplicatetarget');
        if (!ev.dataTransfer) {{ return; }}
        const text = ev.dataTransfer.getData('text/plain') || '';
        if (!text.startsWith('{CameraDragPayloadPrefix}')) {{ return; }}
        const id = parseInt(text.substring('{CameraDragPayloadPrefix}'.length), 10);
        if (!isFinite(id)) {{ return; }}
        ev.preventDefault();
        // AW013 (one channel split into N panes): Ctrl+drop
        // duplicates this camera onto this pane instead of
        // moving it here, so its other pane (if any) keeps
        // playing too -- see ApplyTileAssignment's `duplicate`
        // parameter. Plain drop is byte-for-byte unchanged.
        window.chrome.webview.postMessage({{ type: 'wall-drop', slot: (page * PAGE_SIZE) + i, cameraId: id, duplicate: ev.ctrlKey === true }});
      }});
      wall.appendChild(host);
      cells.push(host);
    }}

    // Fullscreen one tile over the whole wall.
    // fsIndex is the cell index currently fullscreened, or -1. Entering STOPS the
    // auto-tour (like manual paging does) so a page turn cannot swap the camera
    // out from under the operator. Exiting returns to the grid at the SAME page
    // with NO showPage and NO teardown -- the tile never stopped playing.
    let fsIndex = -1;
    const fsClose = document.createElement('button');
    fsClose.type = 'button';
    fsClose.className = 'fsclose';
    fsClose.textContent = '\u2715 Close';   // U+2715 MULTIPLICATION X
    fsClose.title = 'Exit fullscreen (Esc)';
    fsClose.onclick = exitFullscreen;
    wall.appendChild(fsClose);

    function canFullscreen(host) {{
      // A cell holding a camera (a live/failed tile OR a labeled offline cell)
      // is fullscreenable; an unassigned ""No camera"" empty slot is not -- there
      // is nothing to enlarge.
      return !!host && !host.querySelector('.overlay.empty');
    }}
    // Wired: the backend param this used to wait for has landed
    // (?stream=main|sub on /live/start) and so has the client half
    // (LiveViewClient.StartAsync(stream) + LiveStreamPolicy:
    // WallTile=Sub, FullView=Main). This hook asks the
    // HOST APP (not this page) to re-provision the SAME camera's live session at
    // the quality matching the new fullscreen state: main on entering, back to the
    // normal wall policy (sub) on exiting. It cannot call StartAsync itself -- that
    // is a .NET HttpClient call, same reason the WHEP offer was moved off page
    // fetch() (see LiveViewClient's doc comment) -- so it only posts the intent;
    // __setTileStreamUrl below is where the new URL actually gets applied once the
    // host app's network round trip returns.
    function onFullscreenStreamHook(idx, entering) {{
      var tile = tiles[(page * PAGE_SIZE) + idx];
      if (!tile || tile.Available === false) {{ return; }} // no live session to re-quality (offline/failed cell)
      // Guarded (not just called): this page also renders outside a real WebView2
      // host -- e.g. BuildLiveWallHtml_EmitsTileFullscreenRenderArtifact's output is
      // screenshotted in plain Chromium for iron-law-6 proof -- and window.chrome.webview
      // does not exist there. Without this guard the fullscreen toggle itself would throw.
      if (window.chrome && window.chrome.webview) {{
        window.chrome.webview.postMessage({{ type: 'fullscreen-stream', idx: idx, deviceId: tile.DeviceId, entering: entering }});
      }}
    }}

    // Host app calls this once HandleFullscreenStreamSwapAsync's StartAsync round
    // trip returns a new URL. Re-points ONLY this one tile via startTile -- the
    // retry path already uses startTile for exactly this ""swap one tile's stream,
    // leave the rest of the wall alone"" shape, so this reuses it rather than a
    // second re-render path. idx/deviceId/entering are re-checked against the
    // CURRENT page and fullscreen state: a page turn, a drop that replaced this
    // cell's camera, or a re-toggle that raced the network round trip all make this
    // a 'stale' no-op instead of misapplying a stream to the wrong tile or
    // overwriting a newer toggle with an older one.
    window.__setTileStreamUrl = function (idx, deviceId, entering, url) {{
      var tile = tiles[(page * PAGE_SIZE) + idx];
      if (!tile || tile.DeviceId !== deviceId || !cells[idx]) {{ return 'stale'; }}
      if (entering && fsIndex !== idx) {{ return 'stale'; }}   // exited before the main-stream swap arrived
      if (!entering && fsIndex === idx) {{ return 'stale'; }} // re-entered before the sub-stream swap arrived
      tile.StreamUrl = url;
      startTile(tile, cells[idx]);
      return 'ok';
    }};

    // Host app calls this once HandleH264FallbackRequestAsync's EncodeFormat
    // switch + fresh StartAsync round trip returns (the
    // ""Switch to H.264"" button fail() adds for 415/501). Looked
    // up by deviceId rather than threaded through as an idx, same as
    // __spotlightCamera: the click that triggered this can be seconds in the past,
    // long enough for a page turn or a drop to have moved this camera's tile (or
    // removed it from the current page), so idx captured at click-time could
    // already be stale -- re-deriving it from the CURRENT tiles/page instead of
    // trusting a captured index is deliberate, not a stale no-op.
    // On success: re-points the tile to the NEW session URL and restarts it via
    // startTile, the same ""swap one tile's stream, leave the rest alone"" path
    // __setTileStreamUrl already uses -- a literal Retry on the OLD url would not
    // pick up the new codec, since the url is one specific ffmpeg/relay session,
    // not a live query re-evaluated per request.
    // On failure: re-enables the button (with the host app's message) instead of
    // leaving it stuck on ""Switching..."" forever -- the user can press it again or
    // fall back to the ordinary Retry button next to it.
    window.__applyH264Fallback = function (deviceId, success, url, message) {{
      var idx = -1;
      for (var j = 0; j < tiles.length; j++) {{
        if (tiles[j] && tiles[j].DeviceId === deviceId) {{ idx = j; break; }}
      }}
      if (idx < 0) {{ return 'absent'; }}
      var cellIdx = idx % PAGE_SIZE;
      if (Math.floor(idx / PAGE_SIZE) !== page || !cells[cellIdx]) {{ return 'stale'; }}
      var cell = cells[cellIdx];
      if (success && url) {{
        tiles[idx].StreamUrl = url;
        startTile(tiles[idx], cell);
        return 'ok';
      }}
      var btn = cell.querySelector('.h264-fallback');
      if (btn) {{
        btn.disabled = false;
        btn.textContent = '\u5207\u63db\u70ba H.264 / Switch to H.264';
      }}
      var statusEl = cell.querySelector('.h264-fallback-status');
      if (statusEl) {{ statusEl.textContent = message || 'Switch failed'; }}
      return 'failed';
    }};

    function enterFullscreen(i) {{
      if (i < 0 || i >= PAGE_SIZE) {{ return; }}
      if (!canFullscreen(cells[i])) {{ return; }}
      stopTour();
      fsIndex = i;
      for (let k = 0; k < PAGE_SIZE; k++) {{ cells[k].classList.toggle('fs', k === i); }}
      wall.classList.add('fs-active');
      onFullscreenStreamHook(i, true);
    }}
    function exitFullscreen() {{
      if (fsIndex < 0) {{ return; }}
      const prev = fsIndex;
      fsIndex = -1;
      wall.classList.remove('fs-active');
      for (let k = 0; k < PAGE_SIZE; k++) {{ cells[k].classList.remove('fs'); }}
      onFullscreenStreamHook(prev, false);
    }}
    function toggleFullscreen(i) {{ (fsIndex === i) ? exitFullscreen() : enterFullscreen(i); }}

    // Event-to-wall spotlight (VN parity): the host app calls this
    // when a NEW AI event should bring its camera fullscreen. Returns
    // 'ok' when the spotlight landed, 'absent' when the camera has no
    // tile on this wall (e.g. filtered out) -- two different answers on
    // purpose, so the host can tell ""shown"" from ""nothing to show"".
    // Reuses the exact enter/exitFullscreen path the operator's own
    // double-click uses (page turn included), so a spotlighted tile
    // gets the same stream/probe/badge lifecycle and the same Esc-to-
    // dismiss. A newer spotlight supersedes the pending auto-exit; a
    // manual Esc before the timer fires just makes the timer's
    // exitFullscreen a no-op (fsIndex is already -1).
    let spotTimer = null;
    window.__spotlightCamera = function (deviceId, seconds) {{
      let idx = -1;
      for (let j = 0; j < tiles.length; j++) {{
        if (tiles[j] && tiles[j].DeviceId === deviceId) {{ idx = j; break; }}
      }}
      if (idx < 0) {{ return 'absent'; }}
      const targetPage = Math.floor(idx / PAGE_SIZE);
      const cell = idx % PAGE_SIZE;
      if (targetPage !== page) {{ showPage(targetPage); }}
      if (spotTimer) {{ clearTimeout(spotTimer); spotTimer = null; }}
      enterFullscreen(cell);
      if (fsIndex !== cell) {{ return 'absent'; }} // unassigned/empty slot refused fullscreen
      const holdMs = Math.max(1, seconds) * 1000;
      spotTimer = setTimeout(function () {{ spotTimer = null; exitFullscreen(); }}, holdMs);
      return 'ok';
    }};
    // Esc returns to the grid from anywhere on the wall.
    document.addEventListener('keydown', function (e) {{
      if (e.key === 'Escape' || e.keyCode === 27) {{ exitFullscreen(); }}
    }});
    // A small maximize affordance on every camera tile (in addition to
    // double-click) so the fullscreen action is discoverable. Appended AFTER
    // startTile paints the host, as a direct child above the video via z-index;
    // CSS hides it while any tile is fullscreened.
    function addMaxButton(host, i) {{
      const b = document.createElement('button');
      b.type = 'button';
      b.className = 'maxbtn';
      b.title = 'Fullscreen this camera (double-click)';
      b.textContent = '\u26f6';   // U+26F6 SQUARE FOUR CORNERS
      b.onclick = function (e) {{ e.stopPropagation(); enterFullscreen(i); }};
      host.appendChild(b);
    }}

    let page = 0;
    const pagerEl = document.getElementById('pager');
    const prevEl = document.getElementById('prev');
    const nextEl = document.getElementById('next');

    // A grid slot with no camera (fewer cameras than the page has slots, or
    // the short last page) renders a LABELED placeholder rather than a blank
    // black cell. Same overlay structure as the offline/failed cell, with the
    // `empty` modifier so it is visually distinct from a camera that failed.
    // No spinner (nothing is connecting) and no Retry (there is nothing to
    // retry). This is the fix for the 2026-09-21 symptom: 54 unlabeled black
    // cells at a 64-split with 11 online.
    function renderEmptyCell(host) {{
      host.innerHTML = '';
      // Deliberately NO health badge here: an unassigned slot holds no camera, so
      // it has no health state. A red ""down"" badge on an empty slot would invent a
      // camera that was never configured -- the exact black-hole confusion this
      // labeled cell exists to remove. ""No camera"" is not a DOWN camera.
      const overlay = document.createElement('div');
      overlay.className = 'overlay empty';
      const r = document.createElement('div');
      r.className = 'reason';
      r.textContent = 'No camera';
      overlay.appendChild(r);
      const d = document.createElement('div');
      d.className = 'detail';
      d.textContent = 'Unassigned slot';
      overlay.appendChild(d);
      host.appendChild(overlay);
    }}

    function showPage(p) {{
      // A page turn returns to the grid first: fullscreen pins one host, and
      // hosts are re-pointed to new cameras below, so carrying fullscreen across
      // a turn would enlarge the wrong camera. (The tour is already stopped on
      // fullscreen entry, so only manual prev/next reach here while fullscreen.)
      exitFullscreen();
      page = Math.max(0, Math.min(PAGE_COUNT - 1, p));
      for (let i = 0; i < PAGE_SIZE; i++) {{
        const host = cells[i];
        teardownHost(host);
        const tile = tiles[(page * PAGE_SIZE) + i];
        if (!tile) {{
          // An empty slot stays IN the grid (not display:none) so the live
          // tiles keep the same size and position they had on a full page --
          // removing it would reflow the whole wall on the short last page.
          // It is now visible and LABELED (""No camera""), not visibility:hidden
          // (which left a black hole indistinguishable from a failed paint).
          host.style.visibility = 'visible';
          renderEmptyCell(host);
          continue;
        }}
        host.style.visibility = 'visible';
        startTile(tile, host);
        addMaxButton(host, i);
      }}
      document.getElementById('pageind').textContent = (page + 1) + '/' + PAGE_COUNT;
      prevEl.disabled = page <= 0;
      nextEl.disabled = page >= PAGE_COUNT - 1;
    }}

    // Auto-tour: cycle the
    // pages hands-free on a dwell interval so one operator can watch every
    // camera without touching the keyboard. It only exists when there is
    // more than one page to tour -- with a single page there is nothing to
    // cycle, so the control lives inside the same PAGE_COUNT > 1 gate as the
    // pager and is never shown on a one-page wall.
    const DEFAULT_DWELL_MS = 10000;
    let tourTimer = null;
    const tourEl = document.getElementById('tour');
    const dwellEl = document.getElementById('dwell');
    function dwellMs() {{
      // Selector value drives the interval; falls back to the 10s default if
      // the option is ever missing or malformed, never to 0 (a 0 interval
      // would spin the wall as fast as the event loop allows).
      const s = parseInt((dwellEl && dwellEl.value) || '10', 10);
      return (isFinite(s) && s > 0 ? s : 10) * 1000;
    }}
    function tourActive() {{ return tourTimer !== null; }}
    function renderTourState() {{
      if (!tourEl) {{ return; }}
      tourEl.textContent = tourActive() ? '\u23f8 Tour' : '\u25b6 Tour';
      tourEl.classList.toggle('on', tourActive());
    }}
    function stopTour() {{
      if (tourTimer !== null) {{ clearInterval(tourTimer); tourTimer = null; }}
      renderTourState();
    }}
    function tourTick() {{
      // Advancing WRAPS (last page -> first): a tour is a continuous loop, so
      // it must not stall on the final page the way manual Next (which clamps)
      // does. showPage does the real page-turn (tear down off-page decoders,
      // start the new page), so the decode ceiling is unchanged by touring.
      showPage((page + 1) % PAGE_COUNT);
    }}
    function startTour() {{
      stopTour();
      tourTimer = setInterval(tourTick, dwellMs());
      renderTourState();
    }}

    if (PAGE_COUNT > 1) {{
      pagerEl.style.display = 'flex';
      document.getElementById('pagemeta').textContent =
        tiles.length + ' cameras \u00b7 ' + PAGE_SIZE + '/page';
      // Manual paging STOPS the tour so it never fights the operator: once a
      // human takes the wheel the auto-advance stands down (and the button
      // reflects that), rather than yanking the page out from under them on
      // the next tick.
      prevEl.onclick = function () {{ stopTour(); showPage(page - 1); }};
      nextEl.onclick = function () {{ stopTour(); showPage(page + 1); }};
      tourEl.onclick = function () {{ tourActive() ? stopTour() : startTour(); }};
      // Re-arm at the new interval immediately when dwell changes mid-tour.
      if (dwellEl) {{ dwellEl.onchange = function () {{ if (tourActive()) {{ startTour(); }} }}; }}
      renderTourState();
    }}

    showPage(0);
  </script>
</body>
</html>";
    }
}
