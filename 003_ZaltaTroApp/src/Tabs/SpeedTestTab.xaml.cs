/*
 * Hosts the web speed test page in a WebView2 control and mirrors its progress into native
 * readouts. The engine is prepared on the first Loaded, or on Start if that attempt failed, and
 * only when the API client holds a bearer token. Preparing the engine registers a web-message
 * handler and navigates to the speed test path with an injected hook script. Start and Stop click
 * the page's own buttons by script. The hook posts "update" and "end" messages back, and the
 * message handler and ApplyUpdate turn them into the texts, the progress bar and the button
 * states.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.Core;

namespace ZaltaTro.App.Tabs;

public partial class SpeedTestTab : UserControl, IDisposable
{
    /// <summary>
    /// Falls back to the key itself when no catalog is set or the lookup yields null, so a missing
    /// translation shows the raw key.
    /// </summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    private readonly FenvoRixApiClient _api;
    /// <summary>
    /// Set only after the whole setup succeeds, so a failed attempt leaves it false and the next
    /// Start click tries again.
    /// </summary>
    private bool _engineReady;
    private bool _disposed;

    public SpeedTestTab(FenvoRixApiClient api)
    {
        InitializeComponent();
        _api = api;

        // The shared WebView2 runtime is only initialized once this tab is
        // actually shown.
        Loaded += async (_, _) => await EnsureEngineAsync();
    }

    public void Dispose()
    {
        // The flag makes Dispose idempotent, so a second call does not dispose the engine again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Engine.Dispose();
    }

    private async Task EnsureEngineAsync()
    {
        if (_engineReady)
        {
            return;
        }

        // Without a token the authenticated navigation cannot be built, so the tab shows the
        // localized prompt and stays unready.
        if (string.IsNullOrWhiteSpace(_api.BearerToken))
        {
            StatusText.Text = L("speedTestTab.authRequired");
            return;
        }

        try
        {
            var environment = await SharedWebView2Environment.GetAsync();
            await Engine.EnsureCoreWebView2Async(environment);

            // Subscribed before navigating so that messages the hook posts while the page loads
            // already reach the handler.
            Engine.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            await WebView2AuthenticatedNavigateHelper.InitializeAndNavigateAsync(
                Engine,
                _api.BearerToken!,
                _api.BaseUrl,
                "/speed-test",
                BuildHookScript());

            _engineReady = true;
        }
        catch (InvalidOperationException ex)
        {
            // Only this exception type becomes a status message, and the engine stays unready so a
            // later Start can retry.
            StatusText.Text = "Speed test engine failed to initialize: " + ex.Message;
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_engineReady)
        {
            await EnsureEngineAsync();
            if (!_engineReady)
            {
                return;
            }
        }

        // Clears the previous run's readouts so stale values do not show while the new run starts.
        DownloadText.Text = "—";
        UploadText.Text = "—";
        PingText.Text = "—";
        JitterText.Text = "—";
        ProgressBarControl.Value = 0;
        StatusText.Text = "Starting speed test…";

        // Start stays disabled until an "end" message from the hook re-enables it in the message
        // handler.
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;

        // The page's own START button owns all kickoff/restart logic, so
        // the run is started by clicking it; progress comes back through
        // the hook installed by BuildHookScript().
        await Engine.CoreWebView2.ExecuteScriptAsync(
            "document.querySelector('.actions button.primary-button')?.click();");
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_engineReady)
        {
            return;
        }

        // Uses the same mechanism as Start by clicking the page's secondary button. The buttons
        // are restored only when the page's resulting "end" message arrives.
        await Engine.CoreWebView2.ExecuteScriptAsync(
            "document.querySelector('.actions button.secondary-button')?.click();");
    }

    private void CoreWebView2_WebMessageReceived(
        object? sender,
        Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonDocument document;
        try
        {
            // Messages that are not valid JSON are dropped instead of throwing inside the WebView2
            // event.
            document = JsonDocument.Parse(e.WebMessageAsJson);
        }
        catch (JsonException)
        {
            return;
        }

        // Disposing the document returns its pooled buffers, so elements read from it must not be
        // used after this block.
        using (document)
        {
            var root = document.RootElement;

            var kind = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString()
                : null;

            if (kind == "update" && root.TryGetProperty("data", out var data))
            {
                ApplyUpdate(data);
            }
            else if (kind == "end")
            {
                // Only a JSON true counts as aborted; a missing field, false or any other value
                // reports completion. The hook sends !!aborted, so the value it posts is always a
                // boolean.
                var aborted = root.TryGetProperty("aborted", out var abortedElement)
                              && abortedElement.ValueKind == JsonValueKind.True;

                StartButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                StatusText.Text = aborted
                    ? "Speed test stopped."
                    : $"Speed test complete at {DateTime.Now:t}.";
            }
        }
    }

    private void ApplyUpdate(JsonElement data)
    {
        // A missing testState becomes -1, which keeps the bar unchanged and shows the preparing
        // text.
        var testState = data.TryGetProperty("testState", out var testStateElement)
            ? testStateElement.GetInt32()
            : -1;

        // Each readout updates only for a non-empty string, so an update without that field keeps
        // the last shown value. For example, dlStatus "93.4" shows "93.4 Mbps".
        if (data.TryGetProperty("dlStatus", out var dl) && dl.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(dl.GetString()))
        {
            DownloadText.Text = dl.GetString() + " Mbps";
        }

        if (data.TryGetProperty("ulStatus", out var ul) && ul.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(ul.GetString()))
        {
            UploadText.Text = ul.GetString() + " Mbps";
        }

        if (data.TryGetProperty("pingStatus", out var ping) && ping.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(ping.GetString()))
        {
            PingText.Text = ping.GetString() + " ms";
        }

        if (data.TryGetProperty("jitterStatus", out var jitter) && jitter.ValueKind == JsonValueKind.String
            && !string.IsNullOrEmpty(jitter.GetString()))
        {
            JitterText.Text = jitter.GetString() + " ms";
        }

        // A missing progress value keeps the bar where it is; testState 4
        // pins it to full.
        double ratio = testState switch
        {
            1 => data.TryGetProperty("dlProgress", out var dlProgress) ? dlProgress.GetDouble() : ProgressBarControl.Value,
            2 => data.TryGetProperty("pingProgress", out var pingProgress) ? pingProgress.GetDouble() : ProgressBarControl.Value,
            3 => data.TryGetProperty("ulProgress", out var ulProgress) ? ulProgress.GetDouble() : ProgressBarControl.Value,
            4 => 1.0,
            _ => ProgressBarControl.Value,
        };
        ProgressBarControl.Value = ratio;

        // A testState of 0, or any value outside 1 to 4, falls to the preparing text.
        StatusText.Text = testState switch
        {
            1 => "Testing download…",
            2 => "Testing ping and jitter…",
            3 => "Testing upload…",
            4 => "Finishing…",
            _ => "Preparing test…",
        };
    }

    /// <summary>
    /// Script run in the speed test page that patches the prototype of the
    /// page's Speedtest class so its onupdate/onend callbacks also post
    /// "update" and "end" messages to this tab.
    /// </summary>
    private static string BuildHookScript()
    {
        // The window flag stops the patch from being applied twice in the same page. Each
        // prototype getter returns a wrapper that posts the message, ignoring any postMessage
        // error, and then calls whatever handler the page assigned through the setter. Those
        // handlers live in one closure, so the last assignment from any instance wins. If the
        // class is missing, the script polls every 50 ms and gives up after the 101st attempt,
        // about five seconds. A non-configurable setter already on the prototype also counts as
        // not yet patchable.
        return @"(function() {
  if (window.__companionSpeedtestHooked) { return; }
  window.__companionSpeedtestHooked = true;

  // The real page's bundled output assigns window.Speedtest via
  // Object.defineProperty with a plain, non-configurable data
  // descriptor (confirmed via direct diagnostic instrumentation:
  // hasGetter=false, hasValue=true, descConfigurable=false) --
  // NOT a simple `window.Speedtest = cls` assignment. A
  // get/set accessor trap on window.Speedtest is therefore
  // permanently defeated the instant the real page's own script
  // runs, regardless of injection ordering: the real assignment
  // silently replaces our accessor outright. Instead, poll for
  // window.Speedtest to appear and patch its *prototype*
  // in place -- the binding itself may be locked, but the
  // prototype object it points to is an ordinary mutable object,
  // so wrapping onupdate/onend there survives even though we
  // cannot intercept `new window.Speedtest()` itself.
  let patched = false;
  function patchPrototype() {
    if (patched) { return true; }
    const cls = window.Speedtest;
    if (typeof cls !== 'function' || !cls.prototype) { return false; }
    const proto = cls.prototype;
    const updateDesc = Object.getOwnPropertyDescriptor(proto, 'onupdate');
    const endDesc = Object.getOwnPropertyDescriptor(proto, 'onend');
    if (updateDesc && updateDesc.set && !updateDesc.configurable) { return false; }
    if (endDesc && endDesc.set && !endDesc.configurable) { return false; }
    let userOnUpdate = null;
    let userOnEnd = null;
    Object.defineProperty(proto, 'onupdate', {
      configurable: true,
      get() {
        return function(update) {
          try { window.chrome.webview.postMessage({ type: 'update', data: update }); } catch (e) {}
          if (userOnUpdate) { userOnUpdate.call(this, update); }
        };
      },
      set(fn) { userOnUpdate = fn; }
    });
    Object.defineProperty(proto, 'onend', {
      configurable: true,
      get() {
        return function(aborted) {
          try { window.chrome.webview.postMessage({ type: 'end', aborted: !!aborted }); } catch (e) {}
          if (userOnEnd) { userOnEnd.call(this, aborted); }
        };
      },
      set(fn) { userOnEnd = fn; }
    });
    patched = true;
    return true;
  }

  if (!patchPrototype()) {
    let attempts = 0;
    const timer = setInterval(function() {
      attempts++;
      if (patchPrototype() || attempts > 100) {
        clearInterval(timer);
      }
    }, 50);
  }
})();";
    }
}
