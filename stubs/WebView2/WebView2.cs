// Stand-in for the Microsoft.Web.WebView2 package and the Edge WebView2 Runtime, which Linux lacks: only the members
// that PlayerWindow uses. It renders no HTML and runs no scripts: Navigate asks the WebResourceRequested handlers for a
// filtered address, as the real control does, and shows the response as text in a read-only box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };

        public WebView2() => Controls.Add(page);

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Docked, Mono leaves the box one line high.
        protected override void OnLayout(LayoutEventArgs levent) => page.Bounds = ClientRectangle;

        public async Task EnsureCoreWebView2Async()
        {
            string profile = CreationProperties.UserDataFolder;
            await Task.Run(() => Directory.CreateDirectory(profile));
            CoreWebView2 ??= new CoreWebView2(page);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Both settings start false in this stub and change nothing, whereas the real control
        /// starts them true and applies them.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            using (content)
                return new(statusCode + " " + reasonPhrase + "\r\n" + headers + "\r\n\r\n" + (content == null ? "" : new StreamReader(content).ReadToEnd()));
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal readonly string Text;

        internal CoreWebView2WebResourceResponse(string text) => Text = text;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly TextBox page;
        readonly List<string> filters = new();

        internal CoreWebView2(TextBox page) => this.page = page;

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; } = new();
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable CS0067 // no page runs here, so nothing opens a window or goes fullscreen
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
#pragma warning restore CS0067

        /// <summary>
        /// Only a trailing * acts as a wildcard here and the context is ignored; the real filter
        /// also accepts * inside the pattern and matches by resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(uri);

        /// <summary>
        /// Raises NavigationStarting and WebResourceRequested synchronously before returning,
        /// whereas the real Navigate returns first and raises them later.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new() { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return;

            CoreWebView2WebResourceRequestedEventArgs request = new() { Request = { Uri = uri } };
            if (filters.Exists(filter => filter.EndsWith("*")
                    ? uri.StartsWith(filter.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(uri, filter, StringComparison.OrdinalIgnoreCase)))
                WebResourceRequested?.Invoke(this, request);
            page.Text = request.Response?.Text ?? uri + "\r\n\r\nNada respondeu: não há rede aqui.";
        }
    }
}
