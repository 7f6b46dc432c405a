using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontStyles = System.Windows.FontStyles;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using FrameworkElement = System.Windows.FrameworkElement;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Media = System.Windows.Media;

namespace MyPA.Mail.Compose
{
	/// <summary>
	/// The composer's document surface: an editor running in WebView2, inside MyPA's window.
	///
	/// <para>
	/// Hardened like the reader: script on, because the editor needs it and it is bundled local;
	/// everything else off. Navigation away from the page is refused, and every request outside
	/// the page's own folder is blocked.
	/// </para>
	/// </summary>
	internal sealed class MailComposerBrowser
	{
		public const string Host = "mypa.compose";
		private static readonly string PageUri = "https://mypa.compose/composer.html";

		private readonly WebView2 _view;
		private bool _ready;
		private bool _failed;
		private bool _starting;
		private readonly List<string> _waiting = new List<string>();

		public MailComposerBrowser()
		{
			_view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White, Focusable = true };
			_view.Loaded += async (s, e) => await StartAsync();
		}

		public FrameworkElement View => _view;

		/// <summary>A message the page sent (ready, command, …).</summary>
		public event EventHandler<ComposerMessage> Message;

		/// <summary>Files dropped on the page, by their paths.</summary>
		public event EventHandler<IReadOnlyList<string>> FilesDropped;

		/// <summary>The composer could not be started, so the window can say why rather than hang.</summary>
		public event EventHandler Failed;

		public bool IsReady => _ready;
		public bool IsFailed => _failed;
		public string FailureReason { get; private set; }

		/// <summary>The editor's files, beside the reader's.</summary>
		public static string EditorFolder
		{
			get
			{
				string leaf = Path.Combine("Mail", "Compose", "editor");
				string folder = Reader.MailBrowser.InstallFolderWith(Path.Combine(leaf, "composer.html"));
				return Path.Combine(folder, leaf);
			}
		}

		public void Send(string json)
		{
			if (string.IsNullOrEmpty(json)) return;
			// Messages sent before the page says it is ready are held and flushed in order when
			// the ready message arrives.
			if (!_ready)
			{
				_waiting.Add(json);
				return;
			}
			try { _view.CoreWebView2.PostWebMessageAsJson(json); }
			catch (Exception ex) { Logger.LogError("Could not send a message to the composer.", ex); }
		}

		/// <summary>The caret in the document, not in the From box the window opens on.</summary>
		public void FocusEditor()
		{
			_view.Focus();
			Send(ComposerMessage.Focus());
		}

		private async Task StartAsync()
		{
			// Already open, or already failed: nothing to do twice.
			if (_view.CoreWebView2 != null || _failed) return;
			// The Loaded event can fire again while the first start is still awaiting, so a second
			// start is refused.
			if (_starting) return;
			_starting = true;

			string folder = EditorFolder;
			if (!File.Exists(Path.Combine(folder, "composer.html")))
			{
				Logger.LogError("The composer page is missing from " + folder + ".", null);
				Fail("its page is missing from " + folder);
				return;
			}

			int attempt = 1;
			while (true)
			{
				try
				{
					await _view.EnsureCoreWebView2Async(await Reader.MailBrowser.Environment());
					break;
				}
				// A broken or half-installed framework throws out of here, and an exception escaping
				// an async handler on the dispatcher is fatal. Clearing the cached environment lets
				// the second try start afresh.
				catch (Exception ex) when (ex is WebView2RuntimeNotFoundException || ex is COMException
					|| ex is FileNotFoundException || ex is DllNotFoundException
					|| ex is BadImageFormatException || ex is InvalidOperationException
					|| ex is UnauthorizedAccessException || ex is ArgumentException)
				{
					Logger.LogError(string.Format("Could not start WebView2 for the composer (attempt {0}).", attempt), ex);
					// A missing runtime will not appear on a retry, so it fails at once; anything
					// else gets exactly one more attempt.
					if (attempt >= 2 || ex is WebView2RuntimeNotFoundException)
					{
						Fail(Describe(ex));
						return;
					}
					Reader.MailBrowser.ForgetFailedEnvironment();
					await Task.Delay(400);
					// The control may have finished starting during the delay; then it is used
					// rather than started twice.
					if (_view.CoreWebView2 != null) break;
				}
				attempt++;
			}

			var core = _view.CoreWebView2;
			// Script on - the editor needs it, and it is our own bundled file.
			core.Settings.IsScriptEnabled = true;
			// Messages in - without this the page can send nothing and editing is one-way.
			core.Settings.IsWebMessageEnabled = true;
			// No web console: it is a way to read the page and to run code inside it.
			core.Settings.AreDevToolsEnabled = false;
			core.Settings.AreBrowserAcceleratorKeysEnabled = false;
			core.Settings.IsStatusBarEnabled = false;
			core.Settings.AreHostObjectsAllowed = false;
			// No autofill or password saving off a document someone else sent.
			core.Settings.IsGeneralAutofillEnabled = false;
			core.Settings.IsPasswordAutosaveEnabled = false;
			core.Settings.IsBuiltInErrorPageEnabled = false;
			// The touchpad's horizontal swipe would go back and forward between pages, and the page
			// has only the one.
			core.Settings.IsSwipeNavigationEnabled = false;
			// Pinch-zoom, like the reader, so the document can be read rather than fought.
			core.Settings.IsZoomControlEnabled = true;

			// Deny keeps the mapped folder reachable only through requests the page itself makes
			// from this host.
			core.SetVirtualHostNameToFolderMapping(Host, folder, CoreWebView2HostResourceAccessKind.Deny);

			// Block every request that is not this page's own, and stop navigation that is not
			// this page.
			core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
			core.WebResourceRequested += Core_WebResourceRequested;
			core.NavigationStarting += (s, e) =>
			{
				// Only the one page URI may load; any other navigation, including links inside the
				// message, is cancelled.
				if (!string.Equals(e.Uri, PageUri, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
			};
			// Marking new-window requests handled opens no window at all.
			core.NewWindowRequested += (s, e) => { e.Handled = true; };

			// Messages from the page.
			core.WebMessageReceived += Core_WebMessageReceived;

			// A right-click keeps the spelling and editing items, and offers suggestions for a word
			// the dictionary does not know.
			core.ContextMenuRequested += Core_ContextMenuRequested;

			core.Navigate(PageUri);
		}

		private void Fail(string reason)
		{
			_failed = true;
			FailureReason = reason;
			Failed?.Invoke(this, EventArgs.Empty);
		}

		private static string Describe(Exception ex)
		{
			if (ex is WebView2RuntimeNotFoundException) return "the WebView2 runtime is not installed";
			string message = (ex.Message ?? ex.GetType().Name).Trim().TrimEnd('.');
			if (ex is COMException com) return string.Format("{0} (0x{1:X8})", message, com.HResult);
			return message + " (" + ex.GetType().Name + ")";
		}

		private void Core_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
		{
			string uri = e.Request.Uri ?? string.Empty;
			// Our own resources and the data URIs the message's inline images come in as are fine.
			if (uri.StartsWith("https://mypa.compose/", StringComparison.OrdinalIgnoreCase)) return;
			if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
			e.Response = _view.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Blocked", string.Empty);
		}

		private void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			string json = null;
			try { json = e.TryGetWebMessageAsString(); }
			// A message that is not a string is not one of ours.
			catch (ArgumentException) { return; }

			ComposerMessage message = ComposerMessage.Parse(json);
			if (message == null) return;

			// Dropped files come with the message as additional objects; their real paths are
			// read on this side.
			if (message.Type == "dropFiles")
			{
				var paths = new List<string>();
				try
				{
					foreach (object file in e.AdditionalObjects)
					{
						// Only real files with a path are passed on; other objects in the message
						// are ignored.
						if (file is CoreWebView2File real && !string.IsNullOrEmpty(real.Path)) paths.Add(real.Path);
					}
				}
				catch (Exception ex) { Logger.LogError("Could not read the files dropped on the composer.", ex); }
				if (paths.Count > 0) FilesDropped?.Invoke(this, paths);
				return;
			}

			if (message.Type == "ready")
			{
				_ready = true;
				// Ready is set before flushing, so each queued message goes straight to the page
				// rather than back onto the list being read.
				foreach (string queued in _waiting) Send(queued);
				_waiting.Clear();
			}
			Message?.Invoke(this, message);
		}

		/// <summary>
		/// Keeps only the spelling and editing items of the page's menu. Where the browser offered
		/// no spelling items of its own on an editable spot, the word under the pointer is checked
		/// here, and its suggestions and adding it to the dictionary go at the top.
		/// </summary>
		private async void Core_ContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
		{
			IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
			bool spelling = false;
			// Walking backwards keeps the indices valid while items are removed.
			for (int i = items.Count - 1; i >= 0; i--)
			{
				string name = items[i].Name ?? string.Empty;
				bool keep = name == "spellCheck" || name.StartsWith("spellCheckSuggestion", StringComparison.Ordinal)
					|| name == "addToDictionary";
				spelling = spelling || keep;
				bool edit = name == "cut" || name == "copy" || name == "paste" || name == "pasteAndMatchStyle"
					|| name == "selectAll" || name == "undo" || name == "redo";
				if (!keep && !edit) items.RemoveAt(i);
			}
			// The browser's own spelling items are kept as they are; the extra check runs only on
			// editable spots that have none.
			if (spelling || !e.ContextMenuTarget.IsEditable) return;

			// Asking the page for the word takes a round trip, so the menu waits on it behind a
			// deferral rather than blocking the dispatcher.
			CoreWebView2Deferral deferral = e.GetDeferral();
			try { await AddSpellingAsync(items); }
			catch (Exception ex) { Logger.LogError("Could not offer spellings on the composer's menu.", ex); }
			finally { deferral.Complete(); }
		}

		private async Task AddSpellingAsync(IList<CoreWebView2ContextMenuItem> items)
		{
			(string Word, string Range)? under = ComposerMessage.MenuWord(
				await _view.CoreWebView2.ExecuteScriptAsync("mypaComposer.menuWord()"));
			if (under == null) return;
			string word = under.Value.Word;
			string range = under.Value.Range;
			if (!MailSpelling.IsMisspelled(word)) return;

			CoreWebView2Environment environment = _view.CoreWebView2.Environment;
			int at = 0;
			var suggestions = MailSpelling.Suggest(word, 5);
			foreach (string suggestion in suggestions)
			{
				CoreWebView2ContextMenuItem item = environment.CreateContextMenuItem(suggestion, null, CoreWebView2ContextMenuItemKind.Command);
				// A copy per loop pass, so each menu item replaces the word with its own
				// suggestion.
				string chosen = suggestion;
				item.CustomItemSelected += (s, a) => Send(ComposerMessage.Command("replaceWord", range, chosen));
				items.Insert(at++, item);
			}
			if (suggestions.Count == 0)
			{
				CoreWebView2ContextMenuItem none = environment.CreateContextMenuItem("No spelling suggestions", null, CoreWebView2ContextMenuItemKind.Command);
				none.IsEnabled = false;
				items.Insert(at++, none);
			}

			CoreWebView2ContextMenuItem add = environment.CreateContextMenuItem("Add to dictionary", null, CoreWebView2ContextMenuItemKind.Command);
			add.CustomItemSelected += (s, a) => MailSpelling.Add(word);
			items.Insert(at++, add);
			// A separator goes between the added spelling items and the kept editing items, only
			// when there are any.
			if (items.Count > at) items.Insert(at, environment.CreateContextMenuItem(string.Empty, null, CoreWebView2ContextMenuItemKind.Separator));
		}

		// ---- For tests of the editor's behaviour ----

		private static string Quoted(string text)
		{
			var sb = new StringBuilder("\"");
			foreach (char c in text)
			{
				// Escaping quotes, backslashes, control characters and '<' keeps the text one
				// string literal inside the script.
				if (c == '"' || c == '\\') sb.Append('\\').Append(c);
				else if (c < ' ' || c == '<') sb.Append("\\u").Append(((int)c).ToString("x4"));
				else sb.Append(c);
			}
			return sb.Append('"').ToString();
		}

		internal async void PasteForTest(string html)
		{
			if (!_ready || string.IsNullOrEmpty(html)) return;
			try { await _view.CoreWebView2.ExecuteScriptAsync("mypaComposer.paste(" + Quoted(html) + ")"); }
			catch (Exception ex) { Logger.LogError("Could not paste into the composer.", ex); }
		}

		internal async void TypeForTest(string text)
		{
			if (!_ready || string.IsNullOrEmpty(text)) return;
			try { await _view.CoreWebView2.ExecuteScriptAsync("for (const c of " + Quoted(text) + ") mypaComposer.type(c)"); }
			catch (Exception ex) { Logger.LogError("Could not type into the composer.", ex); }
		}

		internal async void ChooseMentionForTest(int index)
		{
			if (!_ready) return;
			try { await _view.CoreWebView2.ExecuteScriptAsync("mypaComposer.chooseMention(" + index + ")"); }
			catch (Exception ex) { Logger.LogError("Could not choose in the composer.", ex); }
		}

		internal async void CapturePage(string path)
		{
			if (!_ready || string.IsNullOrEmpty(path)) return;
			try
			{
				using (FileStream file = File.Create(path))
					await _view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
			}
			catch (Exception ex) { Logger.LogError("Could not capture the composer.", ex); }
		}
	}
}
