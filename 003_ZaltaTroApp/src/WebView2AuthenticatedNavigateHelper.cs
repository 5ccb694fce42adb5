/*
 * Attaches a WebView2 control to the shared environment, then registers a script that stores the
 * bearer token in localStorage under 'token', but only on pages whose origin matches baseUrl. It
 * can also register a caller-supplied script, and it finally navigates to baseUrl followed by
 * relativePath.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Web.WebView2.Wpf;

namespace ZaltaTro.App;

public static class WebView2AuthenticatedNavigateHelper
{
	public static async Task InitializeAndNavigateAsync(WebView2 engine, string bearerToken, string baseUrl, string relativePath, string? extraHookScript = null)
	{
		CoreWebView2Environment environment = await SharedWebView2Environment.GetAsync();
		await engine.EnsureCoreWebView2Async(environment);
		// JSON serialization yields a quoted, escaped JavaScript string literal, so quotes inside
		// the token cannot break the injected script.
		string jsonToken = JsonSerializer.Serialize(bearerToken);
		string jsonOrigin = JsonSerializer.Serialize(new Uri(baseUrl).GetLeftPart(UriPartial.Authority));
		await engine.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("if (window.location.origin === " + jsonOrigin + ") { window.localStorage.setItem('token', " + jsonToken + "); }");
		if (!string.IsNullOrEmpty(extraHookScript))
		{
			await engine.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(extraHookScript);
		}
		// The two parts are concatenated without any separator, so the slash between them must
		// already be present in one of them.
		engine.CoreWebView2.Navigate(baseUrl + relativePath);
	}
}
