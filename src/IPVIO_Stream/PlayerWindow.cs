/*
 * Hosts a bundled web player in a WinForms window through WebView2, serving it from a "player"
 * folder beside the executable under a host name that never resolves. Main runs the form. Once the
 * form is shown, Initialize starts WebView2 with its own user data folder and hooks request
 * interception, navigation limits, pop-up suppression and fullscreen handling before it navigates
 * home. ServeLocalContent answers each request to that host from disk, or with a 404. If startup
 * fails, an error box appears and the process exits with code 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class PlayerWindow : Form
{
    /// <summary>
    /// The .invalid top-level domain is reserved and never resolves, so pages load only through the
    /// request filter set in Initialize.
    /// </summary>
    const string Home = "http://dortatia.invalid/";
    const string AssetPrefix = "/dortatia-global/";
    readonly WebView2 view = new() { Dock = DockStyle.Fill };
    readonly string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "player");
    /// <summary>
    /// Holds the window state from when the page entered fullscreen, so leaving fullscreen can
    /// restore it.
    /// </summary>
    FormWindowState beforeFullScreen;

    PlayerWindow()
    {
        Text = "Dortatia para Windows";
        ClientSize = new Size(1152, 720);
        MinimumSize = new Size(600, 440);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(11, 15, 25);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(view);
        Shown += Initialize;
    }

    async void Initialize(object? sender, EventArgs args)
    {
        try
        {
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dortatia Windows",
                "WebView2");
            // CreationProperties must be set before EnsureCoreWebView2Async, because WebView2
            // reads them only when it starts.
            view.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = userData };
            await view.EnsureCoreWebView2Async();
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // The trailing wildcard sends every request under Home, of any resource type, to
            // ServeLocalContent.
            core.AddWebResourceRequestedFilter(Home + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += ServeLocalContent;
            core.NavigationStarting += (object? s, CoreWebView2NavigationStartingEventArgs e) =>
            {
                // Any navigation outside Home is cancelled. Only a user click on exactly this link
                // opens it in the default browser through the shell, so a different query or
                // trailing slash will not match.
                e.Cancel = !e.Uri.StartsWith(Home, StringComparison.OrdinalIgnoreCase);
                if (e.Cancel && e.IsUserInitiated && e.Uri == "https://code.example/ipvio-stream")
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            };
            // Setting Handled without supplying a window drops the pop-up.
            core.NewWindowRequested += (object? s, CoreWebView2NewWindowRequestedEventArgs e) => e.Handled = true;
            core.ContainsFullScreenElementChanged += (object? s, object e) =>
            {
                // A borderless maximized window fills the screen. Leaving fullscreen restores the
                // sizable border and the earlier state.
                if (core.ContainsFullScreenElement)
                {
                    beforeFullScreen = WindowState;
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    WindowState = beforeFullScreen;
                }
            };
            core.Navigate(Home);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Confira se o Microsoft Edge WebView2 Runtime está instalado.\n\n" + ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Main returns this code after Application.Run ends.
            Environment.ExitCode = 1;
            Close();
        }
    }

    void ServeLocalContent(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        string requestPath = new Uri(args.Request.Uri).AbsolutePath;
        // For example, "/" and the bare prefix map to index.html, "/ui-scale.js" maps to itself,
        // "{prefix}app.js" maps to "app.js", and any other path maps to an empty name, which
        // returns 404.
        string file = requestPath is "/" or AssetPrefix ? "index.html"
            : requestPath == "/ui-scale.js" ? "ui-scale.js"
            : requestPath.StartsWith(AssetPrefix, StringComparison.Ordinal)
                ? requestPath.Substring(AssetPrefix.Length)
                : "";
        CoreWebView2Environment environment = view.CoreWebView2.Environment;
        // Invalid file-name characters include path separators, so only files directly inside the
        // player folder can be served.
        if (file.Length == 0 || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || file.EndsWith(".", StringComparison.Ordinal))
        {
            args.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
            return;
        }

        string path = Path.Combine(assets, file);
        if (!File.Exists(path))
        {
            args.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
            return;
        }

        // Unknown extensions fall back to octet-stream, and with nosniff the browser will not
        // guess another type.
        string type = Path.GetExtension(file) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".png" => "image/png",
            ".ttf" => "font/ttf",
            ".txt" => "text/plain; charset=utf-8",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };
        // The policy limits scripts, styles and fonts to this host or inline code. Images, media
        // and fetches may still reach any http or https address.
        args.Response = environment.CreateWebResourceResponse(
            File.OpenRead(path),
            200,
            "OK",
            "Content-Type: " + type + "\r\n" +
            "Cache-Control: no-store\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            "Content-Security-Policy: default-src 'none'; script-src 'self' 'unsafe-inline'; style-src 'self' 'unsafe-inline'; " +
            "img-src 'self' http: https: data: blob:; font-src 'self'; connect-src 'self' http: https:; media-src 'self' http: https: blob:; worker-src 'self' blob:; " +
            "form-action 'self'; base-uri 'none'");
    }

    [STAThread]
    static int Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using PlayerWindow window = new();
        Application.Run(window);
        return Environment.ExitCode;
    }
}
