/*
 * Hosts the game's web app in a WinForms window through an embedded WebView2 control, with a
 * loading panel and an error panel stacked over it. On load the form creates a WebView2
 * environment in a per-user data folder, switches off browser extras, attaches navigation, pop-up
 * and permission handlers, then navigates to the home address. Navigation and pop-ups are limited
 * to HTTPS on the home host, and every permission request is denied. A finished navigation hides
 * the loading panel. A failure in setup or navigation shows the error panel, whose Retry button
 * repeats either the whole setup or just the navigation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace PipeConnect.WebClient
{
    internal sealed class WebClientForm : Form
    {
        /// <summary>
        /// Reapplied by ShowLoading each time loading restarts, so the status label always returns
        /// to this text.
        /// </summary>
        private const string LoadingMessage = "Loading game…";

        /// <summary>
        /// Starts hidden and is made visible only after its core has been initialised in
        /// OnFormLoad.
        /// </summary>
        private readonly WebView2 _webView;
        /// <summary>
        /// Covers the view when setup or navigation fails; its label text is rebuilt on each
        /// ShowError call.
        /// </summary>
        private readonly Panel _errorPanel;
        private readonly Label _errorLabel;
        private readonly Panel _loadingPanel;
        private readonly Label _loadingStatusLabel;
        private readonly ProgressBar _loadingProgress;
        /// <summary>
        /// Parsed once from the app address; its host is the only host that navigation and pop-ups
        /// may reach.
        /// </summary>
        private readonly Uri _homeUri;

        private static readonly Color PanelColor = Color.FromArgb(20, 28, 40);
        private static readonly Color TextColor = Color.FromArgb(232, 238, 248);
        private static readonly Color MutedColor = Color.FromArgb(138, 155, 181);

        public WebClientForm()
        {
            // The Uri constructor throws if the constant is not a valid absolute URI, so a bad
            // address fails when the form is built.
            _homeUri = new Uri(AppUrls.WebApp);
            Text = "Pipe Connect";

            // Any failure while extracting the icon is swallowed, so the form keeps the default
            // icon instead of failing to open.
            try
            {
                Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (appIcon != null)
                {
                    Icon = appIcon;
                }
            }
            catch
            {
            }

            BackColor = PanelColor;
            ForeColor = TextColor;
            StartPosition = FormStartPosition.CenterScreen;
            // The window opens at 1024 by 768 client pixels and cannot be resized below 640 by
            // 480.
            MinimumSize = new Size(640, 480);
            ClientSize = new Size(1024, 768);

            // The default background matches the panels, so the area behind the page uses the same
            // dark colour as the rest of the form.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = PanelColor,
                Visible = false
            };

            _errorLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 11F),
                Text = "Unable to load Pipe Connect.\nCheck your internet connection and try again."
            };

            var retryButton = new Button
            {
                Text = "Retry",
                AutoSize = true,
                Anchor = AnchorStyles.None
            };
            // Retry either repeats the full WebView2 setup or only renavigates, depending on
            // whether the core exists.
            retryButton.Click += (_, __) => RetryLoad();

            var errorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = PanelColor
            };
            // The first row takes all leftover height for the message, and the auto-sized second
            // row keeps Retry at the bottom.
            errorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            errorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            errorLayout.Controls.Add(_errorLabel, 0, 0);
            errorLayout.Controls.Add(retryButton, 0, 1);

            _errorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor,
                Visible = false
            };
            _errorPanel.Controls.Add(errorLayout);

            _loadingStatusLabel = new Label
            {
                AutoSize = true,
                ForeColor = MutedColor,
                Font = new Font("Segoe UI", 10F),
                Text = LoadingMessage
            };

            _loadingProgress = new ProgressBar
            {
                Size = new Size(360, 8),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28
            };

            var loadingLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor,
                ColumnCount = 1,
                RowCount = 3
            };
            loadingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The two 50% rows share the spare height equally, so the auto-sized middle row
            // holding the title and progress bar stays vertically centred.
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            var titleLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Text = "⬡  Pipe Connect",
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold)
            };

            var loadingContent = new FlowLayoutPanel
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = PanelColor
            };
            loadingContent.Controls.Add(_loadingProgress);
            loadingContent.Controls.Add(_loadingStatusLabel);
            // The flow break after the bar puts the status label on its own line beneath it.
            loadingContent.SetFlowBreak(_loadingProgress, true);

            var loadingBox = new FlowLayoutPanel
            {
                AutoSize = true,
                Anchor = AnchorStyles.None,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = PanelColor
            };
            loadingBox.Controls.Add(titleLabel);
            loadingBox.Controls.Add(loadingContent);
            loadingBox.SetFlowBreak(titleLabel, true);

            // Row 1 is the auto-sized middle row between the two 50% spacers.
            loadingLayout.Controls.Add(loadingBox, 0, 1);

            _loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = PanelColor
            };
            _loadingPanel.Controls.Add(loadingLayout);

            // All three controls fill the client area; which one shows is decided by Visible and
            // BringToFront in the Show and Hide methods.
            Controls.Add(_webView);
            Controls.Add(_errorPanel);
            Controls.Add(_loadingPanel);

            Load += OnFormLoad;
            // Load's setup is asynchronous and may still be running when the form first shows, so
            // the view gets focus only if its core already exists.
            Shown += (_, __) =>
            {
                _loadingPanel.BringToFront();
                if (_webView.CoreWebView2 != null)
                {
                    _webView.Focus();
                }
            };
        }

        /// <summary>
        /// Also called directly by RetryLoad when setup failed, so it can run more than once;
        /// failures inside the try end in the error panel.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            ShowLoading();

            try
            {
                // The folder must exist before the environment is created with it.
                WebView2Paths.EnsureUserDataFolder();

                var environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: WebView2Paths.UserDataFolder);

                // CoreWebView2 stays null until this completes, and the null checks in RetryLoad,
                // NavigateHome and the Shown handler rely on that.
                await _webView.EnsureCoreWebView2Async(environment);

                CoreWebView2 core = _webView.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;

                core.NavigationStarting += OnNavigationStarting;
                core.NavigationCompleted += OnNavigationCompleted;
                core.NewWindowRequested += OnNewWindowRequested;
                core.PermissionRequested += OnPermissionRequested;

                // The view is made visible before navigating, but the loading panel stays on top
                // until a navigation completes.
                _webView.Visible = true;
                NavigateHome();
            }
            catch (Exception ex)
            {
                // A BadImageFormatException gets a fixed message about native runtime files; any
                // other failure shows its own message.
                var message = ex is BadImageFormatException
                    ? "WebView2 failed to load (missing or wrong native runtime files). Rebuild PipeConnect.WebClient and run from the full output folder."
                    : ex.Message;
                HideLoading();
                ShowError(message);
            }
        }

        /// <summary>
        /// Used for the first load and for retries once the core exists; the null-conditional skips
        /// navigation if the core is missing.
        /// </summary>
        private void NavigateHome()
        {
            HideError();
            ShowLoading();
            _webView.CoreWebView2?.Navigate(_homeUri.AbsoluteUri);
        }

        private void RetryLoad()
        {
            HideError();
            // A null core means setup itself failed, so the whole of OnFormLoad is repeated rather
            // than only the navigation.
            if (_webView.CoreWebView2 == null)
            {
                OnFormLoad(this, EventArgs.Empty);
                return;
            }

            NavigateHome();
        }

        /// <summary>
        /// A navigation is allowed only if its URI is absolute, uses https and has the home host,
        /// compared case-insensitively. For example, http on the home host is cancelled by the
        /// scheme check, and https on another host by the host check. Port and path are not
        /// checked.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target))
            {
                e.Cancel = true;
                return;
            }

            if (!string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }

            if (!string.Equals(target.Host, _homeUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Either outcome removes the loading panel. Success also hides the error panel and focuses
        /// the page; failure shows the error panel with a fixed message.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                HideLoading();
                HideError();
                _webView.Focus();
                return;
            }

            HideLoading();
            ShowError("Could not reach the game server.");
        }

        /// <summary>
        /// Handled is set first, so WebView2 never opens a separate window. A target that passes
        /// the same https and host checks as OnNavigationStarting opens in this view, and anything
        /// else is dropped.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri target))
            {
                return;
            }

            if (!string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.Equals(target.Host, _homeUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                // This navigation also passes through OnNavigationStarting, so the same checks run
                // a second time.
                _webView.CoreWebView2?.Navigate(e.Uri);
            }
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Denied whatever kind of permission the page asks for.
            e.State = CoreWebView2PermissionState.Deny;
        }

        /// <summary>
        /// Resets the text and marquee style in case they were changed, then raises the panel above
        /// both the view and the error panel.
        /// </summary>
        private void ShowLoading()
        {
            _loadingStatusLabel.Text = LoadingMessage;
            _loadingProgress.Style = ProgressBarStyle.Marquee;
            _loadingPanel.Visible = true;
            _loadingPanel.BringToFront();
        }

        private void HideLoading()
        {
            _loadingPanel.Visible = false;
            // The view is raised above the hidden loading panel; ShowError can still raise the
            // error panel over it afterwards.
            _webView.BringToFront();
        }

        private void ShowError(string message)
        {
            // Replaces the label's initial text entirely; two newlines separate the caller's
            // message from the fixed retry hint.
            _errorLabel.Text = message + Environment.NewLine + Environment.NewLine +
                               "Check your internet connection and click Retry.";
            _errorPanel.Visible = true;
            _errorPanel.BringToFront();
        }

        private void HideError()
        {
            // Only hides the panel; its position in the z-order is left unchanged.
            _errorPanel.Visible = false;
        }
    }
}
