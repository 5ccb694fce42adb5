using ZaltaTro.Core.Async;
using ZaltaTro.Core.Storage;
using Microsoft.Web.WebView2.Core;
using System.IO;

namespace ZaltaTro.App;

/// <summary>
/// Process-wide WebView2 environment shared by every WebView2 instance in the app,
/// created once in the user data folder.
/// </summary>
public static class SharedWebView2Environment
{
    /// <summary>
    /// Creation runs once and is shared by every caller; the retryable wrapper lets a failed
    /// attempt be tried again on a later GetAsync.
    /// </summary>
    private static readonly RetryableLazyTask<CoreWebView2Environment> EnvironmentTask =
        new(CreateAsync);

    public static Task<CoreWebView2Environment> GetAsync() => EnvironmentTask.GetAsync();

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        var userDataFolder = UserDataPaths.Combine("WebView2");
        // The folder is created before the environment is requested so WebView2 always finds it in
        // place.
        Directory.CreateDirectory(userDataFolder);
        return await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
    }
}
