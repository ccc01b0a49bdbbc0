using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PipeConnect.WebClient.Tests
{
    /// <summary>
    /// Drives WebClientForm as Main creates it, through the WebView2 stand-in and a game server of
    /// the test's own. One class, so the tests run one at a time: each sets the process-wide
    /// environment that the form and the stand-in read.
    /// </summary>
    public sealed class WebClientFormTests : IDisposable
    {
        private const string PageText = "Pipe Connect board";
        private const string AllowedUri = "https://WEB-PipeConnect.example:8443/level?id=2";

        /// <summary>
        /// Random folder per test instance, so profile data never carries over; Dispose deletes it.
        /// </summary>
        private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly HttpListener _server = new HttpListener();
        private readonly List<string> _requests = new List<string>();
        /// <summary>
        /// Starts set so the server answers at once; only the loading-screen test resets it to hold
        /// the reply back.
        /// </summary>
        private readonly ManualResetEventSlim _answer = new ManualResetEventSlim(true);
        private WebClientForm _form;

        public WebClientFormTests()
        {
            Directory.CreateDirectory(_dataFolder);
            // The form's profile folder is created beneath this; the first test checks the full
            // path under it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataFolder);

            // Port 0 lets the OS pick a free port, since HttpListener cannot choose one itself;
            // stopping the probe frees it for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server.Prefixes.Add(address);
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_SERVER", address);
        }

        private Panel LoadingPanel => Field<Panel>("_loadingPanel");

        private Panel ErrorPanel => Field<Panel>("_errorPanel");

        private WebView2 WebView => Field<WebView2>("_webView");

        public void Dispose()
        {
            _form?.Dispose();
            // Released before closing, so a server thread blocked in Wait can finish and exit.
            _answer.Set();
            _server.Close();
            Directory.Delete(_dataFolder, true);
        }

        [Fact]
        public void StartShowsLoadingScreenThenHomePage()
        {
            // Under Mono, Show may already pump the page's answer; held back, it can't hide the
            // loading screen before it is checked.
            _answer.Reset();
            StartServer();
            ShowForm();

            Assert.Equal("Pipe Connect", _form.Text);
            Assert.Equal(new Size(1024, 768), _form.ClientSize);
            Assert.Equal(new Size(640, 480), _form.MinimumSize);
            Assert.Equal(FormStartPosition.CenterScreen, _form.StartPosition);
            Assert.True(LoadingPanel.Visible);
            Assert.Equal("Loading game…", Field<Label>("_loadingStatusLabel").Text);

            _answer.Set();
            PumpUntil(() => !LoadingPanel.Visible);

            // Exactly one request: showing and hiding the loading screen must not fetch the page
            // again.
            Assert.Equal(new[] { "GET /app.html" }, _requests);
            AssertPageShown();
            Assert.True(Directory.Exists(Path.Combine(_dataFolder, "Northwind Studio", "PipeConnect", "WebView2")));
            CoreWebView2Settings settings = WebView.CoreWebView2.Settings;
            Assert.False(settings.AreDefaultContextMenusEnabled);
            Assert.False(settings.AreDevToolsEnabled);
            Assert.False(settings.IsStatusBarEnabled);
            Assert.False(settings.IsZoomControlEnabled);
        }

        [Fact]
        public void UnreachableServerShowsErrorUntilRetryReachesIt()
        {
            ShowForm();
            PumpUntil(() => !LoadingPanel.Visible);

            Assert.True(ErrorPanel.Visible);
            string message = Field<Label>("_errorLabel").Text;
            Assert.StartsWith("Could not reach the game server.", message);
            Assert.Contains("Check your internet connection and click Retry.", message);

            StartServer();
            ClickRetry();
            PumpUntil(() => !LoadingPanel.Visible);

            AssertPageShown();
        }

        [Fact]
        public void BrowserThatFailsToStartShowsItsErrorAndRetryRunsTheSetupAgain()
        {
            StartServer();
            // A profile folder beneath a regular file can't be created.
            string blocker = Path.Combine(_dataFolder, "blocker");
            File.WriteAllText(blocker, string.Empty);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(blocker, "data"));
            // Keeps the exact setup failure, whose message the form is expected to show first.
            Exception failure = Assert.ThrowsAny<Exception>(() => WebView2Paths.EnsureUserDataFolder());

            ShowForm();

            Assert.True(ErrorPanel.Visible);
            Assert.False(LoadingPanel.Visible);
            Assert.StartsWith(failure.Message, Field<Label>("_errorLabel").Text);
            Assert.Null(WebView.CoreWebView2);

            // Restored before Retry, so the rerun setup can create the profile folder and succeed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataFolder);
            ClickRetry();
            PumpUntil(() => !LoadingPanel.Visible);

            AssertPageShown();
        }

        [Fact]
        public void NavigationGuardAllowsOnlyHttpsOnTheHomeHost()
        {
            CoreWebView2 core = ShowHomePage();
            bool cancelled = false;
            // Added after the form's own handler, so it reads the Cancel the form set.
            core.NavigationStarting += (_, e) => cancelled = e.Cancel;

            // A malformed scheme, plain http on the right host, and https on another host must all
            // be refused.
            foreach (string blocked in new[]
            {
                "https//web-pipeconnect.example/app.html",
                "http://web-pipeconnect.example/app.html",
                "https://other.example/app.html"
            })
            {
                core.Navigate(blocked);
                Assert.True(cancelled, blocked);
                Assert.True(ErrorPanel.Visible, blocked);

                // Navigating back to the allowed page hides the error panel, so the next blocked
                // case is checked from a clean state.
                core.Navigate(AllowedUri);
                Assert.False(cancelled);
                PumpUntil(() => !ErrorPanel.Visible);
            }

            // Refused navigations never reach the server; each allowed one is fetched once.
            Assert.Equal(new[] { "GET /app.html" }.Concat(Enumerable.Repeat("GET /level?id=2", 3)), _requests);
        }

        [Fact]
        public void PopupsNeverOpenAndOnlyTheHomeHostLoadsInTheSameView()
        {
            CoreWebView2 core = ShowHomePage();
            var started = new List<string>();
            int completed = 0;
            core.NavigationStarting += (_, e) => started.Add(e.Uri);
            core.NavigationCompleted += (_, __) => completed++;

            Assert.True(core.RequestNewWindow("https//web-pipeconnect.example/offer"));
            Assert.True(core.RequestNewWindow("http://web-pipeconnect.example/offer"));
            Assert.True(core.RequestNewWindow("https://ads.example/offer"));
            // None of the three refused requests started a navigation in this view.
            Assert.Empty(started);

            Assert.True(core.RequestNewWindow(AllowedUri));
            PumpUntil(() => completed == 1);

            Assert.Equal(new[] { AllowedUri }, started);
            Assert.Equal(new[] { "GET /app.html", "GET /level?id=2" }, _requests);
            AssertPageShown();
        }

        [Fact]
        public void EveryPermissionRequestIsDenied()
        {
            Assert.Equal(CoreWebView2PermissionState.Deny, ShowHomePage().RequestPermission());
        }

        private void ShowForm()
        {
            // The form's awaits come back to its thread only on a WinForms context, as under Main.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _form = new WebClientForm();
            _form.Show();
        }

        private CoreWebView2 ShowHomePage()
        {
            StartServer();
            ShowForm();
            PumpUntil(() => !LoadingPanel.Visible);
            return WebView.CoreWebView2;
        }

        private void StartServer()
        {
            _server.Start();
            new Thread(() =>
            {
                // Ends when Dispose closes the listener and GetContext throws.
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _server.GetContext();
                        // The server thread appends here while the test thread reads the list.
                        lock (_requests)
                        {
                            _requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                        }

                        _answer.Wait();
                        byte[] page = Encoding.UTF8.GetBytes(PageText);
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            })
            { IsBackground = true }.Start();
        }

        private void ClickRetry()
        {
            // Retry is expected to be the only button in the error panel's first child.
            ErrorPanel.Controls[0].Controls.OfType<Button>().Single().PerformClick();
        }

        private void AssertPageShown()
        {
            Assert.False(LoadingPanel.Visible);
            Assert.False(ErrorPanel.Visible);
            Assert.True(WebView.Visible);
            Assert.Equal(PageText, WebView.Text);
        }

        private T Field<T>(string name)
        {
            // Private fields are read by name, so renaming one in the form breaks these tests only
            // at run time.
            return (T)typeof(WebClientForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form);
        }

        private static void PumpUntil(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                // Fails after 15 seconds rather than hanging when the form never reaches the
                // state.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "The form did not get there in time.");
                // Runs the messages and continuations queued on the WinForms context, as Main's
                // message loop would.
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }
    }
}
