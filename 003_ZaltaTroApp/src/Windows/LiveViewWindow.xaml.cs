/*
 * Shows one fleet device live in a WebView2 control, trying a WebRTC (WHEP) player first and an
 * HLS player second. The Loaded handler asks the client for a WHEP session. If one arrives and a
 * bearer token is set, it loads a generated page whose script posts its SDP offer to the host.
 * OnWhepOfferMessage trades that offer through the client and posts back an answer or a worded
 * error. Otherwise, or when the page later reports a frozen stream, an HLS session is started and
 * an hls.js page is loaded with the authenticated playlist URL. Closing stops the server-side
 * session only for HLS, and OnClosed detaches and disposes the WebView.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;
using Microsoft.Web.WebView2.Core;

namespace ZaltaTro.App.Windows;

public partial class LiveViewWindow : Window
{
    /// <summary>
    /// Styles for the zoom script: dz-rect is the dashed box drawn while dragging, and dz-ind is
    /// the scale badge. Both use pointer-events none, so neither one takes the mouse events the
    /// script listens for on the video.
    /// </summary>
    private const string DigitalZoomCss = """
.dz-rect { position: absolute; z-index: 6; border: 1px dashed #2ecc71; background: rgba(46,204,113,.12); pointer-events: none; }
.dz-ind { position: absolute; top: 6px; right: 36px; z-index: 4; background: rgba(0,0,0,.6); color: #2ecc71; font-size: 11px; padding: 2px 6px; border-radius: 4px; pointer-events: none; }
""";

    /// <summary>
    /// Keeps scale zs and offset zx,zy in host pixels and applies them as a top-left-origin
    /// transform, so content point c appears at z + c·zs. apply clamps zs to 1–10 and the offset to
    /// W(1−zs)…0, so the frame always covers the host. Wheel zoom keeps the point under the cursor
    /// fixed: with px=100, zx=0 and zs 1→1.25, zx becomes 100−100·1.25=−25. A drag box in an
    /// 800×450 host at (100,50), size 200×100, gives ns=min(4,4.5)=4. Its centre (200,100) then
    /// goes to (400,225), so zx=−400 and zy=−175.
    /// </summary>
    private const string DigitalZoomJs = """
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
""";

    private readonly ILiveViewClient _client;
    private readonly FleetDevice _device;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Set once either player page has been loaded. Closing needs this together with _usedHls
    /// before it stops anything on the server.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set before the awaited stop in LiveViewWindow_Closing. The Close() call in its finally block
    /// then re-enters the handler, returns at once and lets the window actually close.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// The negotiated WHEP session handed to the embedded WebRTC player
    /// via the WebView2 host&lt;-&gt;page message channel, or null on the
    /// HLS path.
    /// </summary>
    private WhepSession? _whepSession;

    /// <summary>Guards FallbackToHlsAsync so it runs at most once per window.</summary>
    private bool _fellBackToHls;

    /// <summary>True once an HLS session was actually started (see LiveViewWindow_Closing).</summary>
    private bool _usedHls;

    /// <summary>
    /// Only stores the dependencies, sets a localized title with the device name and subscribes the
    /// window events. No network work happens until Loaded.
    /// </summary>
    public LiveViewWindow(ILiveViewClient client, FleetDevice device, LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _device = device;
        _locale = locale;
        Title = $"{_locale.Get("deviceListTab.liveViewTitle")} - {device.Name}";
        Loaded += LiveViewWindow_Loaded;
        Closing += LiveViewWindow_Closing;
    }

    /// <summary>
    /// An async void event handler, so its catch clauses are the last stop for the exception types
    /// they name. On any failure the status panel stays visible and shows the message.
    /// </summary>
    private async void LiveViewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = _locale.Get("deviceListTab.liveViewStarting");
            // EnsureCoreWebView2Async must finish before CoreWebView2 is touched below. Both paths
            // need it.
            var env = await SharedWebView2Environment.GetAsync();
            await Player.EnsureCoreWebView2Async(env);
            Player.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "appassets.local",
                Path.Combine(AppContext.BaseDirectory, "Assets"),
                CoreWebView2HostResourceAccessKind.Allow);

            // Ask the gateway for a WHEP session first. Any failure here
            // falls through to the HLS path below.
            WhepSession? whepSession = null;
            try
            {
                // A WHEP failure of these three kinds is not shown. It just sends the flow on to
                // the HLS path.
                whepSession = await _client.GetWhepSessionAsync(_device.Id);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or LiveViewException)
            {
                whepSession = null;
            }

            // WebRTC needs both a session and a non-blank bearer token. _usedHls stays false here,
            // so closing the window does not call StopAsync.
            if (whepSession is not null && !string.IsNullOrWhiteSpace(_client.BearerToken))
            {
                _started = true;
                _whepSession = whepSession;
                // Subscribed before navigating, so the handler is already in place when the page
                // posts its first offer.
                Player.CoreWebView2.WebMessageReceived += OnWhepOfferMessage;
                Player.NavigateToString(BuildWebRtcPlayerHtml(whepSession, _locale));
                StatusPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // This HLS start is also what LiveViewWindow_Closing later stops. A failed or URL-less
            // result leaves _started false.
            var result = await _client.StartAsync(_device.Id, LiveStreamPolicy.FullView);
            if (!result.Success || string.IsNullOrWhiteSpace(result.HlsUrl))
            {
                StatusText.Text = result.Message ?? _locale.Get("deviceListTab.liveViewFailed");
                return;
            }

            _started = true;
            _usedHls = true;
            // The authenticated playlist URL is embedded into the page's script by
            // BuildPlayerHtml.
            Player.NavigateToString(BuildPlayerHtml(_client.GetAuthenticatedPlaylistUrl(result.HlsUrl).ToString()));
            StatusPanel.Visibility = Visibility.Collapsed;
        }
        catch (LiveViewException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// The WebRTC path's JS->host traffic (BuildWebRtcPlayerHtml):
    /// {"type":"whep-offer","sdp":...} posted once per connection
    /// attempt, answered by {"type":"whep-answer","sdp":...} or
    /// {"type":"whep-error","message":...}; {"type":"whep-frozen"}
    /// asks the host to fall back to HLS.
    /// </summary>
    private async void OnWhepOfferMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A snapshot of the session. FallbackToHlsAsync clears the field, so any message arriving
        // after the fallback is dropped here.
        var session = _whepSession;
        if (session is null)
        {
            return;
        }

        string sdp;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            var messageType = root.TryGetProperty("type", out var typeProp) ? typeProp.GetString() : null;
            // Posted at most once per page by watchForFreeze, after six seconds without the
            // video's currentTime moving.
            if (messageType == "whep-frozen")
            {
                // The in-page player connected but its video stopped
                // advancing: fall back to HLS rather than leave a frozen
                // frame on screen.
                await FallbackToHlsAsync();
                return;
            }

            // Every other message shape is ignored, as is an offer that has no sdp.
            if (messageType != "whep-offer" || !root.TryGetProperty("sdp", out var sdpProp))
            {
                return;
            }

            sdp = sdpProp.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(sdp))
        {
            return;
        }

        // The exchange result's outcome chooses the reply. The page's promise resolves on
        // whep-answer and rejects on whep-error.
        var exchange = await _client.ExchangeWhepOfferAsync(session, sdp);
        string replyJson;
        switch (exchange.Outcome)
        {
            case WhepExchangeOutcome.Success:
                replyJson = JsonSerializer.Serialize(new { type = "whep-answer", sdp = exchange.AnswerSdp });
                break;
            // The page shows this text as it is, without its offline prefix, because it marks host
            // errors with gatewayError.
            case WhepExchangeOutcome.GatewayUnreachable:
                replyJson = JsonSerializer.Serialize(new
                {
                    type = "whep-error",
                    message = string.Format(_locale.Get("deviceListTab.liveViewGatewayUnreachable"), exchange.GatewayHost),
                });
                break;
            // Any outcome other than Success or GatewayUnreachable is reported as a rejection with
            // the status code and gateway host.
            default:
                replyJson = JsonSerializer.Serialize(new
                {
                    type = "whep-error",
                    message = string.Format(_locale.Get("deviceListTab.liveViewGatewayRejected"), exchange.StatusCode, exchange.GatewayHost),
                });
                break;
        }

        try
        {
            // The page's message listener receives this JSON as an already-parsed object in
            // ev.data.
            Player.CoreWebView2.PostWebMessageAsJson(replyJson);
        }
        catch (InvalidOperationException)
        {
            // CoreWebView2 already disposed.
        }
    }

    /// <summary>
    /// Drops _whepSession so a late-arriving message is ignored and falls
    /// back to the HLS path, guarded so it can only fire once per window
    /// instance.
    /// </summary>
    private async Task FallbackToHlsAsync()
    {
        // The flag is set before the first await, so a second call made while StartAsync is
        // pending returns here.
        if (_fellBackToHls)
        {
            return;
        }

        _fellBackToHls = true;
        _whepSession = null;
        try
        {
            // Same HLS start as the Loaded handler. The status panel is shown again on failure
            // because the WebRTC path had hidden it.
            var result = await _client.StartAsync(_device.Id, LiveStreamPolicy.FullView);
            if (!result.Success || string.IsNullOrWhiteSpace(result.HlsUrl))
            {
                StatusPanel.Visibility = Visibility.Visible;
                StatusText.Text = result.Message ?? _locale.Get("deviceListTab.liveViewFailed");
                return;
            }

            _usedHls = true;
            Player.NavigateToString(BuildPlayerHtml(_client.GetAuthenticatedPlaylistUrl(result.HlsUrl).ToString()));
            StatusPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is LiveViewException or HttpRequestException or InvalidOperationException)
        {
            StatusPanel.Visibility = Visibility.Visible;
            StatusText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Async void, so closing is cancelled first and redone after StopAsync. Only a
    /// LiveViewException from the stop is swallowed, and the finally block closes the window in
    /// every case.
    /// </summary>
    private async void LiveViewWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closing || !_started || !_usedHls)
        {
            // Only the HLS path started a server-side session that has
            // to be stopped here; the WebRTC player is torn down in
            // OnClosed.
            return;
        }

        // The cancellation has to be set before the first await. The caller reads the event args
        // as soon as the handler yields.
        e.Cancel = true;
        _closing = true;
        try
        {
            await _client.StopAsync(_device.Id);
        }
        catch (LiveViewException)
        {
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Detaches the WHEP handler and stops the page before disposing the control. An
    /// InvalidOperationException from a CoreWebView2 that is already gone is ignored, so disposal
    /// still runs.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        try
        {
            if (Player?.CoreWebView2 is not null)
            {
                Player.CoreWebView2.WebMessageReceived -= OnWhepOfferMessage;
                Player.CoreWebView2.Stop();
            }
        }
        catch (InvalidOperationException)
        {
        }

        Player?.Dispose();
        base.OnClosed(e);
    }

    internal static string BuildPlayerHtml(string playlistUrl)
    {
        // JSON-serializing the URL turns it into a quoted, escaped JavaScript string literal,
        // which is then placed straight into the script.
        var source = JsonSerializer.Serialize(playlistUrl);
        // In this $$ raw string, only {{…}} is interpolated, so single braces in the CSS and
        // script stay literal. The script uses hls.js when it is supported, then native HLS
        // playback, and otherwise shows a message.
        return $$"""
<!doctype html>
<html><head><meta charset="utf-8"><style>
html,body{width:100%;height:100%;margin:0;background:#000;overflow:hidden}
#stage{position:relative;width:100%;height:100%;overflow:hidden}
video{width:100%;height:100%;background:#000}
{{DigitalZoomCss}}
</style></head><body><div id="stage"><video id="video" controls autoplay muted playsinline></video></div>
<script src="https://appassets.local/hls.min.js"></script><script>
{{DigitalZoomJs}}
const video=document.getElementById('video'), source={{source}};
attachDigitalZoom(document.getElementById('stage'), video);
if (Hls.isSupported()) { const hls=new Hls(); hls.loadSource(source); hls.attachMedia(video); }
else if (video.canPlayType('application/vnd.apple.mpegurl')) { video.src=source; }
else { document.body.innerHTML='<p style="color:white">HLS playback is not supported by this WebView runtime.</p>'; }
</script></body></html>
""";
    }

    internal static string BuildWebRtcPlayerHtml(WhepSession session, LocaleCatalog locale)
    {
        // The ICE server JSON goes into the script as a raw value rather than a string, and a
        // blank value becomes an empty array.
        var iceServers = string.IsNullOrWhiteSpace(session.IceServersJson) ? "[]" : session.IceServersJson;
        // Serialized into a JavaScript string literal, while the connecting text is HTML-encoded
        // because it becomes element content.
        var offlineMessage = JsonSerializer.Serialize(locale.Get("deviceListTab.liveViewOffline"));
        var connectingMessage = WebUtility.HtmlEncode(locale.Get("deviceListTab.liveViewConnecting"));
        // The script makes a receive-only video and audio connection and waits up to 2 s for ICE
        // gathering, so the single offer carries its candidates. It then trades the offer through
        // the host, waits up to 15 s for 'connected' and starts the one-second freeze watch.
        // Failures that are not gateway errors are shown with the offline text as a prefix.
        return $$"""
<!doctype html>
<html><head><meta charset="utf-8"><style>
html,body{width:100%;height:100%;margin:0;background:#000;font-family:sans-serif;overflow:hidden}
#stage{position:relative;width:100%;height:100%;overflow:hidden}
video{width:100%;height:100%;background:#000}
#msg{position:absolute;top:0;left:0;right:0;color:#fff;padding:12px;background:rgba(32,32,32,.8)}
{{DigitalZoomCss}}
</style></head><body>
<div id="stage"><video id="video" autoplay muted playsinline></video></div>
<div id="msg">{{connectingMessage}}</div>
<script>
{{DigitalZoomJs}}
const video=document.getElementById('video'), msg=document.getElementById('msg');
attachDigitalZoom(document.getElementById('stage'), video);
const iceServers={{iceServers}};
const offlineText={{offlineMessage}};
function exchangeOfferWithHost(sdp){
  // The host (LiveViewWindow.OnWhepOfferMessage) does the actual
  // POST over HttpClient and replies with either
  // {type:'whep-answer',sdp} or {type:'whep-error',message}, the
  // latter already fully worded (gateway host + reason) -- it is
  // NOT prefixed with offlineText, because a gateway that never
  // answered or that rejected the offer is not "camera offline".
  return new Promise((resolve,reject)=>{
    const handler=(ev)=>{
      const data=ev.data;
      if(!data||(data.type!=='whep-answer'&&data.type!=='whep-error')) return;
      window.chrome.webview.removeEventListener('message',handler);
      if(data.type==='whep-answer'){ resolve(data.sdp); return; }
      const err=new Error(data.message);
      err.gatewayError=true;
      reject(err);
    };
    window.chrome.webview.addEventListener('message',handler);
    window.chrome.webview.postMessage({type:'whep-offer',sdp:sdp});
  });
}
async function start(){
  const pc=new RTCPeerConnection({iceServers:iceServers});
  pc.ontrack=(ev)=>{ if(video.srcObject!==ev.streams[0]) video.srcObject=ev.streams[0]; msg.style.display='none'; };
  pc.addTransceiver('video',{direction:'recvonly'});
  pc.addTransceiver('audio',{direction:'recvonly'});
  const offer=await pc.createOffer();
  await pc.setLocalDescription(offer);
  if(pc.iceGatheringState!=='complete'){
    await new Promise((resolve)=>{
      const check=()=>{ if(pc.iceGatheringState==='complete'){ pc.removeEventListener('icegatheringstatechange',check); resolve(); } };
      pc.addEventListener('icegatheringstatechange',check);
      setTimeout(resolve,2000);
    });
  }
  const answerSdp=await exchangeOfferWithHost(pc.localDescription.sdp);
  await pc.setRemoteDescription({type:'answer',sdp:answerSdp});
  await new Promise((resolve,reject)=>{
    const to=setTimeout(()=>reject(new Error('WebRTC connection timed out')),15000);
    pc.addEventListener('connectionstatechange',()=>{
      if(pc.connectionState==='connected'){ clearTimeout(to); resolve(); }
      if(pc.connectionState==='failed'){ clearTimeout(to); reject(new Error('WebRTC connection failed')); }
    });
  });
  // connectionState==='connected' means DTLS/ICE are up; it does NOT
  // mean video frames are still arriving. A WHEP source that connects,
  // delivers one keyframe, then stalls its RTP stays 'connected'
  // forever and renders one frozen frame (the burned-in OSD clock stops
  // advancing) -- the single-camera enlarge freeze reproduced on
  // testpc.example v2.18.8, while the HLS-only Live Wall of the same cameras
  // stayed live. The wall learned this exact lesson with a pixel probe;
  // this path had no frame-advance check at all. Watch video.currentTime
  // (which tracks played media on a MediaStream and stops when RTP stops,
  // even for a low-fps camera): if it does not advance for FREEZE_STALLS
  // consecutive seconds, ask the host to fall back to the proven HLS path
  // rather than sit on a frozen frame.
  watchForFreeze();
}
function watchForFreeze(){
  const FREEZE_STALLS=6;
  let last=-1, stalls=0, done=false;
  const iv=setInterval(()=>{
    if(done) return;
    const t=video.currentTime;
    if(t===last){
      if(++stalls>=FREEZE_STALLS){
        done=true; clearInterval(iv);
        try{ window.chrome.webview.postMessage({type:'whep-frozen'}); }catch(e){}
      }
    } else { last=t; stalls=0; }
  },1000);
}
start().catch((e)=>{
  msg.style.display='block';
  // Only the WebRTC/ICE class of failure (below) keeps the
  // "camera offline" framing -- it is the one class where that
  // framing might genuinely be accurate. Gateway-exchange
  // failures (e.gatewayError) carry their own fully-worded,
  // already-classified message from the host.
  msg.textContent = e.gatewayError ? e.message : (offlineText+' ('+e.message+')');
});
</script></body></html>
""";
    }
}
