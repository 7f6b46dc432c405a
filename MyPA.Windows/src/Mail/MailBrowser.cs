using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace MyPA.Mail.Reader
{
    /// <summary>
    /// The reading pane's original view: the message's own HTML in WebView2, hardened. Script,
    /// navigation, new windows and every request are off; remote pictures load only when the
    /// reader asks for them. A link the reader clicks is handed to the pane, never followed here.
    /// </summary>
    internal sealed class MailBrowser
    {
        /// <summary>One browser environment for the reader and the composer, made once.</summary>
        private static Task<CoreWebView2Environment> _environment;

        private readonly WebView2 _view;
        private bool _failed;
        private bool _starting;
        private bool _loadImages;
        private string _waiting;
        private double _zoom = 100;

        public MailBrowser()
        {
            _view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
            _view.Loaded += async (s, e) => await StartAsync();
            _view.ZoomFactorChanged += (s, e) =>
            {
                _zoom = _view.ZoomFactor * 100;
                ZoomChanged?.Invoke(this, _zoom);
            };
        }

        public FrameworkElement View => _view;

        /// <summary>A link in the message the reader clicked.</summary>
        public event EventHandler<Uri> LinkRequested;

        /// <summary>The browser could not be started; the pane goes back to its rendering.</summary>
        public event EventHandler Failed;

        /// <summary>The reader zoomed the page, as a percentage.</summary>
        public event EventHandler<double> ZoomChanged;

        public bool IsFailed => _failed;

        /// <summary>Text size as a percentage, the way the pane's viewer counts it.</summary>
        public double Zoom
        {
            get => _zoom;
            set
            {
                _zoom = value;
                _view.ZoomFactor = value / 100.0;
            }
        }

        /// <summary>The folder of this install that holds the given file, below it by that relative path.</summary>
        public static string InstallFolderWith(string relativePath)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Walks up from the assembly, since the add-in may load it from a shadow folder below
            // the install.
            for (string at = folder; !string.IsNullOrEmpty(at); at = Path.GetDirectoryName(at))
            {
                if (File.Exists(Path.Combine(at, relativePath)))
                {
                    return at;
                }
            }
            return folder;
        }

        /// <summary>The shared environment, its data kept under the user's local application data.</summary>
        public static Task<CoreWebView2Environment> Environment()
        {
            if (_environment == null)
            {
                string data = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "MyPA", "WebView2");
                _environment = CoreWebView2Environment.CreateAsync(null, data);
            }
            return _environment;
        }

        /// <summary>Drops an environment that failed, so the next start makes a new one.</summary>
        public static void ForgetFailedEnvironment() => _environment = null;

        /// <summary>Shows a page; before the browser has started, the last one asked for is kept.</summary>
        public void Show(string html, bool loadImages)
        {
            _loadImages = loadImages;
            if (_view.CoreWebView2 == null)
            {
                _waiting = html ?? string.Empty;
                return;
            }
            try
            {
                _view.CoreWebView2.NavigateToString(html ?? string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not show a message in the reading pane's browser.", ex);
            }
        }

        private async Task StartAsync()
        {
            if (_view.CoreWebView2 != null || _failed || _starting) return;
            _starting = true;
            try
            {
                await _view.EnsureCoreWebView2Async(await Environment());
            }
            catch (Exception ex) when (ex is WebView2RuntimeNotFoundException || ex is COMException
                || ex is FileNotFoundException || ex is DllNotFoundException
                || ex is BadImageFormatException || ex is InvalidOperationException
                || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Logger.LogError("Could not start WebView2 for the reading pane.", ex);
                ForgetFailedEnvironment();
                _failed = true;
                Failed?.Invoke(this, EventArgs.Empty);
                return;
            }

            CoreWebView2 core = _view.CoreWebView2;
            // Mail is someone else's document: no script, no console, no autofill.
            core.Settings.IsScriptEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.IsZoomControlEnabled = true;

            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += Core_WebResourceRequested;
            // The page is only ever set by NavigateToString; a click on a link is handed over.
            core.NavigationStarting += (s, e) =>
            {
                if (e.Uri != null && (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || e.Uri == "about:blank")) return;
                e.Cancel = true;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri link))
                    LinkRequested?.Invoke(this, link);
            };
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri link))
                    LinkRequested?.Invoke(this, link);
            };

            _view.ZoomFactor = _zoom / 100.0;
            if (_waiting != null)
            {
                string html = _waiting;
                _waiting = null;
                Show(html, _loadImages);
            }
        }

        private void Core_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string uri = e.Request.Uri ?? string.Empty;
            // Inline pictures come as data URIs; remote pictures only once the reader asked.
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
            if (_loadImages && e.ResourceContext == CoreWebView2WebResourceContext.Image &&
                uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            e.Response = _view.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", string.Empty);
        }
    }
}
