/*
 * The main window hosts a WebView2 browser whose page comes from an HttpListener on a fixed
 * loopback port, serving resources embedded in the assembly. The same listener takes requests from
 * that page to copy text through an extracted helper executable, run a bundled tesseract for
 * offline OCR, save a license summary under local app data, and relay update info. A random token
 * made at startup goes into the page URL, and the clipboard, OCR and license routes demand it in a
 * header along with a matching Origin and a loopback client. The listener starts on Shown, before
 * the browser is set up. Shutdown, run on FormClosing, cancels the loop, stops the listener and
 * deletes the helper.
 */
using System.Net.Http;

namespace UniToAnu;

public sealed class MainForm : Form
{
    /// <summary>
    /// The listener prefix, the navigation filter, the Origin check and the start URL are all built
    /// from this value, so they stay in step.
    /// </summary>
    private const int Port = 17865;
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes, checked against the request's declared Content-Length.
    /// </summary>
    private const int MaxClipboardBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Two GUIDs in "N" format give 64 hex characters, and a new value is made on each run.
    /// </summary>
    private readonly string token;
    private readonly HttpListener listener = new();
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The process id in the file name keeps instances running at the same time from writing over
    /// each other's helper.
    /// </summary>
    private readonly string helperPath;

    public MainForm()
    {
        token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        Text = "Unicode to Anu";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 700);
        Controls.Add(web);
        helperPath = Path.Combine(Path.GetTempPath(), $"AnuClipboard-{Environment.ProcessId}.exe");
        // The helper is extracted before the form is shown. If the resource is missing,
        // ReadResource throws and the form is never built.
        File.WriteAllBytes(helperPath, ReadResource("LegacyClipboardV2.exe"));
        // StartAsync catches its own exceptions, so this async handler lets no error escape.
        Shown += async (_, _) => await StartAsync();
        FormClosing += (_, _) => Shutdown();
    }

    private async Task StartAsync()
    {
        try
        {
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            // The loop runs on the thread pool without being awaited. It starts before navigation
            // so that the page's first request gets served.
            _ = Task.Run(ListenAsync);

            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniToAnu", "WebView2");
            Directory.CreateDirectory(dataDirectory);
            // A user data folder under LocalApplicationData holds the browser profile. A null
            // browser folder selects the installed runtime.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataDirectory);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;

            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
                if (uri.IsLoopback && uri.Port == Port) return;
                if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
                e.Cancel = true;
                OpenExternal(uri);
            };
            web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled means no popup window is ever created. Only http(s)
                // targets are passed to the system browser, and any other scheme is dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
                {
                    OpenExternal(uri);
                }
            };
            // The token travels to the page in the query string, and setting Source starts the
            // first load.
            web.Source = new Uri($"http://127.0.0.1:{Port}/?token={token}");
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(ex.Message + "\n\nMicrosoft Edge WebView2 Runtime is required.", "Unicode to Anu", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            Close();
        }
    }

    private static void OpenExternal(Uri uri)
    {
        // Shell execution lets the operating system open the URL with its default handler.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Requests are handled one at a time, since each handler is awaited before the next
    /// GetContextAsync, so a slow OCR run holds up the rest. A route needs both method and path to
    /// match. The three POST routes also need Authorized, which runs only after they match. The
    /// update and asset GETs don't need it, and anything else, including a failed authorization,
    /// gets 404.
    /// </summary>
    private async Task ListenAsync()
    {
        while (listener.IsListening && !stop.IsCancellationRequested)
        {
            HttpListenerContext? ctx = null;
            try
            {
                ctx = await listener.GetContextAsync();
                var path = ctx.Request.Url?.AbsolutePath ?? "/";
                if (ctx.Request.HttpMethod == "POST" && path == "/clipboard" && Authorized(ctx))
                {
                    await CopyAsync(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && path == "/ocr" && Authorized(ctx))
                {
                    await OcrAsync(ctx);
                }
                else if (ctx.Request.HttpMethod == "POST" && path == "/license-status" && Authorized(ctx))
                {
                    await LicenseStatusAsync(ctx);
                }
                else if (ctx.Request.HttpMethod == "GET" && path == "/app-update")
                {
                    await UpdateInfoAsync(ctx);
                }
                else if (ctx.Request.HttpMethod == "GET" && IsAsset(path))
                {
                    Serve(ctx, path);
                }
                else NotFound(ctx);
            }
            catch when (stop.IsCancellationRequested)
            {
                // After Shutdown cancels, the exception raised by the stopped listener ends the
                // loop.
                break;
            }
            catch (Exception ex)
            {
                // Handler exceptions, such as the size checks, become a 500 whose body is the
                // message. The inner catch covers a response that can no longer be written.
                try { if (ctx is not null) Write(ctx, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
            }
        }
    }

    private bool Authorized(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"];
        var provided = ctx.Request.Headers["X-Anu-Token"];
        if (ctx.Request.RemoteEndPoint is null || !IPAddress.IsLoopback(ctx.Request.RemoteEndPoint.Address)) return false;
        return string.Equals(origin, $"http://127.0.0.1:{Port}", StringComparison.OrdinalIgnoreCase)
            && string.Equals(provided, token, StringComparison.Ordinal);
    }

    private static bool IsAsset(string path) => path is "/" or "/converter-final.js" or "/converter-ui-bridge.js" or "/device-limit.js" or "/anu-mappings-final.json" or "/help-suggestions.js";

    private static void Serve(HttpListenerContext ctx, string path)
    {
        // IsAsset has already filtered the path, so the default branch is reached only for "/".
        var name = path switch
        {
            "/converter-final.js" => "converter-final.js",
            "/converter-ui-bridge.js" => "converter-ui-bridge.js",
            "/device-limit.js" => "device-limit.js",
            "/anu-mappings-final.json" => "anu-mappings-final.json",
            "/help-suggestions.js" => "help-suggestions.js",
            _ => "AnuTeluguConverter.html"
        };
        var bytes = ReadResource(name);
        if (name.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            var version = WinFormsApp.ProductVersion;
            // Each JavaScript resource gets every __APP_VERSION__ marker replaced with the product
            // version.
            var text = Encoding.UTF8.GetString(bytes).Replace("__APP_VERSION__", version);
            bytes = Encoding.UTF8.GetBytes(text);
        }
        if (name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            // The page is patched before it is sent. A fetch wrapper is injected that blanks an
            // X-Anu-Display header longer than 4096 characters, which caps the argument CopyAsync
            // passes to the helper. The wrapper only sees headers given as a plain object.
            // help-suggestions.js is then loaded after it.
            var text = Encoding.UTF8.GetString(bytes)
                .Replace("PRO VERSION", "")
                .Replace("Version 1.0.0", "Version " + WinFormsApp.ProductVersion)
                .Replace("</body>", "<script>window.fetch=(function(original){return function(input,init){if(init&&init.headers&&init.headers['X-Anu-Display']&&init.headers['X-Anu-Display'].length>4096){init.headers['X-Anu-Display']='';}return original.call(this,input,init);};})(window.fetch);</script><script src=\"/help-suggestions.js\"></script></body>");
            bytes = Encoding.UTF8.GetBytes(text);
        }
        // Any name that isn't .json or .js is served as HTML.
        var type = name.EndsWith(".json") ? "application/json; charset=utf-8" : name.EndsWith(".js") ? "application/javascript; charset=utf-8" : "text/html; charset=utf-8";
        // no-store makes each load pick up a fresh version substitution. The policy's script-src
        // allows 'unsafe-inline' because the fetch wrapper injected above is an inline script.
        ctx.Response.Headers["Cache-Control"] = "no-store";
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self' data: blob:; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; font-src https://fonts.gstatic.com; connect-src 'self' https://YOUR_PROJECT_ID.supabase.co https://app.example; img-src 'self' data: blob: https:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
        Write(ctx, 200, type, bytes);
    }

    private async Task CopyAsync(HttpListenerContext ctx)
    {
        // A request without a Content-Length reports -1, so it is rejected along with empty and
        // oversized bodies.
        if (ctx.Request.ContentLength64 <= 0 || ctx.Request.ContentLength64 > MaxClipboardBytes)
            throw new InvalidDataException("Clipboard text is empty or too large.");
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        // Base64 carries any Unicode text to the helper as plain ASCII on stdin.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        var alignment = ctx.Request.Headers["X-Anu-Display"];
        // The display header is passed as the helper's whole argument string, and an empty string
        // is used when the header is absent.
        var helperArguments = alignment ?? "";
        using var helper = Process.Start(new ProcessStartInfo(helperPath, helperArguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true
        }) ?? throw new InvalidOperationException("Clipboard helper could not start.");
        helper.StandardInput.Write(encoded);
        // Closing stdin marks the end of input before the wait begins.
        helper.StandardInput.Close();
        // After 30,000 ms the helper is killed and the timeout becomes a 500 in ListenAsync.
        if (!helper.WaitForExit(30000))
        {
            try { helper.Kill(); } catch { }
            throw new TimeoutException("Clipboard helper timed out.");
        }
        // Only a nonzero exit code triggers the fallback. "OK" is returned in both cases, unless
        // the fallback itself throws.
        if (helper.ExitCode != 0) await SetClipboardFallbackAsync(text);
        Write(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("OK"));
    }

    /// <summary>
    /// Clipboard.SetText needs the STA UI thread. Called from the listener's pool thread,
    /// InvokeRequired is true and the work is posted with BeginInvoke. The TaskCompletionSource
    /// carries success or the exception back, and RunContinuationsAsynchronously keeps the awaiting
    /// handler from resuming inline on the UI thread.
    /// </summary>
    private Task SetClipboardFallbackAsync(string text)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (InvokeRequired)
        {
            BeginInvoke(() =>
            {
                try { System.Windows.Forms.Clipboard.SetText(text); completion.SetResult(); }
                catch (Exception ex) { completion.SetException(ex); }
            });
        }
        else
        {
            try { System.Windows.Forms.Clipboard.SetText(text); completion.SetResult(); }
            catch (Exception ex) { completion.SetException(ex); }
        }
        return completion.Task;
    }

    private static async Task LicenseStatusAsync(HttpListenerContext ctx)
    {
        // The body may be at most 16,384 bytes.
        if (ctx.Request.ContentLength64 <= 0 || ctx.Request.ContentLength64 > 16384)
            throw new InvalidDataException("Invalid license status payload.");
        using var document = await JsonDocument.ParseAsync(ctx.Request.InputStream);
        var root = document.RootElement;
        // Missing or wrongly typed fields fall back to defaults: authenticated is false unless it
        // is the JSON literal true, expiresAt is 0 unless it is an integer, and email or plan is
        // "" when absent or null. A non-object root, or a non-string email, throws and becomes a
        // 500.
        var authenticated = root.TryGetProperty("authenticated", out var authenticatedValue) && authenticatedValue.ValueKind == JsonValueKind.True;
        var expiresAt = root.TryGetProperty("expiresAt", out var expiresValue) && expiresValue.TryGetInt64(out var parsed) ? parsed : 0;
        var email = root.TryGetProperty("email", out var emailValue) ? emailValue.GetString() ?? "" : "";
        var plan = root.TryGetProperty("plan", out var planValue) ? planValue.GetString() ?? "" : "";
        // expiresAt is compared as Unix milliseconds, so a value of 0, or any past instant, yields
        // active false.
        var active = authenticated && !string.IsNullOrWhiteSpace(email) && expiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var summary = new { schemaVersion = 1, authenticated, active, email, plan, expiresAt, savedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var statusPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniToAnu", "license-status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(statusPath)!);
        // The JSON goes to a .tmp file that is then moved over the real file, so the status file
        // is replaced in one step rather than left partly written.
        var temporary = statusPath + ".tmp";
        // UTF8Encoding(false) writes the file without a byte order mark.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(summary), new UTF8Encoding(false));
        File.Move(temporary, statusPath, true);
        Write(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":true}"));
    }

    private async Task OcrAsync(HttpListenerContext ctx)
    {
        string? temporary = null;
        try
        {
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes.
            if (ctx.Request.ContentLength64 <= 0 || ctx.Request.ContentLength64 > 4 * 1024 * 1024)
                throw new InvalidDataException("Image must be below 4 MB.");
            var tesseract = Path.Combine(AppContext.BaseDirectory, "OCR", "tesseract.exe");
            if (!File.Exists(tesseract)) throw new FileNotFoundException("Offline OCR engine was not found.");
            var extension = ctx.Request.Headers["X-Image-Extension"];
            // Any header value outside the four allowed extensions, including none, becomes .png.
            // This keeps arbitrary header text out of the file name and the command line.
            if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".webp") extension = ".png";
            temporary = Path.Combine(Path.GetTempPath(), "AnuOCR-" + Guid.NewGuid().ToString("N") + extension);
            using (var output = File.Create(temporary)) await ctx.Request.InputStream.CopyToAsync(output);
            // The quoted image path allows spaces in the temp folder. "stdout" sends the
            // recognised text to standard output, and the Telugu and English language models are
            // both used.
            var arguments = "\"" + temporary + "\" stdout -l tel+eng --oem 1 --psm 3";
            var startInfo = new ProcessStartInfo(tesseract, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(tesseract)
            };
            // TESSDATA_PREFIX points the engine at the tessdata folder beside the executable.
            startInfo.EnvironmentVariables["TESSDATA_PREFIX"] = Path.Combine(Path.GetDirectoryName(tesseract)!, "tessdata");
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("OCR could not start.");
            // Both streams start reading before the wait, so a full pipe buffer cannot stall the
            // process while WaitForExit blocks.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // The wait is 120,000 ms, or two minutes, before the process is killed.
            if (!process.WaitForExit(120000))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException("Offline OCR timed out.");
            }
            var text = await stdoutTask;
            var errors = await stderrTask;
            // A nonzero exit reports the trimmed stderr text, or a generic message when stderr is
            // blank.
            if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(errors) ? "Offline OCR failed." : errors.Trim());
            Write(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text.Trim()));
        }
        finally
        {
            // The temporary image is deleted whether recognition succeeded, timed out or threw.
            if (temporary is not null) { try { File.Delete(temporary); } catch { } }
        }
    }

    /// <summary>
    /// No token is needed for this route. The remote JSON is relayed byte for byte, the tick count
    /// in the query makes each URL unique to get past caches, and any failure, including the
    /// 8-second timeout, returns a fixed 502 body.
    /// </summary>
    private static async Task UpdateInfoAsync(HttpListenerContext ctx)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("UnicodeToAnu/1.0.0");
            var bytes = await client.GetByteArrayAsync("https://app.example/app-update.json?t=" + DateTime.UtcNow.Ticks);
            Write(ctx, 200, "application/json; charset=utf-8", bytes);
        }
        catch
        {
            Write(ctx, 502, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"error\":\"Update service is temporarily unavailable.\"}"));
        }
    }

    private static byte[] ReadResource(string name)
    {
        // The resource is looked up by its exact manifest name and throws FileNotFoundException
        // when absent.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new FileNotFoundException("Missing embedded resource: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static void NotFound(HttpListenerContext ctx) => Write(ctx, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));

    /// <summary>
    /// Status, type and length are set before the body is written. Close then finishes the
    /// response, so each handler calls this once, as its last step.
    /// </summary>
    private static void Write(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.LongLength;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private void Shutdown()
    {
        // Cancelling first lets ListenAsync's filtered catch treat the exception from Stop as a
        // shutdown and break.
        stop.Cancel();
        try { listener.Stop(); listener.Close(); } catch { }
        // If the helper file can't be deleted, the failure is ignored so the form still closes.
        try { File.Delete(helperPath); } catch { }
        web.Dispose();
    }
}

internal static class Program
{
    /// <summary>
    /// WinForms controls and the Clipboard calls made on this thread need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        WinFormsApp.Run(new MainForm());
    }
}
