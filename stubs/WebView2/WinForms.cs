// Stand-in for the WebView2 WinForms control: setting Source raises NavigationStarting and, unless it is cancelled,
// shows the page in `chromium --app=<url> --user-data-dir=<the environment's folder>` plus WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Process? browser;
    private Uri? source;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
        CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());

    public Uri? Source
    {
        get => source;
        set
        {
            source = value;
            // Before EnsureCoreWebView2Async, this stub only stores the Uri, unlike WebView2,
            // which then initializes itself and navigates.
            if (value is null || CoreWebView2?.Navigate(value.AbsoluteUri) != true) return;
            Close();
            var arguments = $"--app=\"{value.AbsoluteUri}\" --user-data-dir=\"{CoreWebView2.Environment.UserDataFolder}\" {Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")}";
            browser = Process.Start(new ProcessStartInfo(CoreWebView2.Environment.Browser, arguments) { UseShellExecute = false });
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    private void Close()
    {
        try { browser?.Kill(); } catch { }
        browser = null;
    }
}
