// Stand-in for the WebView2 control and its Edge runtime, which run only on Windows. It holds only
// what WebClientForm uses: a navigation fetches the page over HTTP and shows the text received, and
// no script runs, so RequestNewWindow and RequestPermission play the page's part.
// WEBVIEW2_STANDIN_SERVER, when set to a base address, points the game's host at this machine.
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly Control _view;

        internal CoreWebView2(Control view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
                return;
            }

            // Like the browser, Navigate returns at once; NavigationCompleted reports the outcome.
            _ = LoadAsync(uri);
        }

        public bool RequestNewWindow(string uri)
        {
            var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, request);
            return request.Handled;
        }

        public CoreWebView2PermissionState RequestPermission()
        {
            var request = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, request);
            return request.State;
        }

        private async Task LoadAsync(string uri)
        {
            bool success;
            try
            {
                // The awaits resume on the UI thread that called Navigate, so the text and the
                // completion event land there.
                using (HttpResponseMessage response = await Client.GetAsync(Resolve(uri)))
                {
                    _view.Text = await response.Content.ReadAsStringAsync();
                    success = response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // An unreachable server, or an address that can't be requested, fails the navigation.
                success = false;
            }

            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        private static Uri Resolve(string uri)
        {
            var target = new Uri(uri);
            string server = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER");
            return string.IsNullOrEmpty(server) ? target : new Uri(new Uri(server), target.PathAndQuery);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Deny
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }
}
