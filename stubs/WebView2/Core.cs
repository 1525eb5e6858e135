// Stand-in for the Microsoft Edge WebView2 runtime, which can't be had here: only the members that UniToAnu calls.
// The page is shown in Debian's Chromium (see WinForms.cs and README.md).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    internal string Browser { get; private set; } = "chromium";
    internal string UserDataFolder { get; private set; } = "";

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment
        {
            Browser = Path.Combine(browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "", "chromium"),
            UserDataFolder = userDataFolder ?? ""
        });
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// These are only stored and default to false. In WebView2 both default to true and take
    /// effect.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

    internal CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    // Chromium opens new windows itself, so the stand-in never raises this.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }

    internal bool Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, e);
        return !e.Cancel;
    }
}
