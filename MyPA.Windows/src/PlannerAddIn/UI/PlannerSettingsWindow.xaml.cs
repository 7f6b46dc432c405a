/*
 * Hosts the planner settings page. When the window loads, it reads ahead the Outlook folders of
 * the saved accounts. It then builds the view model and shows one section page at a time. Pages
 * are ContentPresenters created on first need and cached in _pages, so switching sections only
 * toggles visibility, and the Accounts and Scheduling windows pages are built early at idle
 * priority. The Ready task reports the outcome to callers, and _closed stops work still pending
 * once the window has closed. The remaining handlers serve buttons and links on the pages, mostly
 * confirming actions or reporting errors through message boxes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MyPA;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// Planner-wide settings (everything formerly under More Options > Planner Settings > Advanced).
	/// </summary>
	public partial class PlannerSettingsWindow : ModernWindow
	{
		private readonly ApplicationSettingsBase _settings;
		/// <summary>
		/// May be null; only a live OutlookFacadeImpl triggers the folder read-ahead.
		/// </summary>
		private readonly IOutlookFacade _outlook;
		/// <summary>
		/// Kept so a selection requested before the view model exists can be applied once it does.
		/// </summary>
		private Func<SectionVM, bool> _openOn;
		/// <summary>
		/// Set in OnClosed and checked after the Outlook await and before each deferred build step,
		/// so no page is built for a closed window.
		/// </summary>
		private bool _closed;
		/// <summary>
		/// Only the first TrySet call counts: a result after the build, an exception on failure, or
		/// cancellation on close.
		/// </summary>
		private readonly TaskCompletionSource<PlannerSettingsViewModel> _ready =
			new TaskCompletionSource<PlannerSettingsViewModel>();
		/// <summary>
		/// One page per section, each a child of SectionHost; only PageFor adds entries.
		/// </summary>
		private readonly Dictionary<SectionVM, ContentPresenter> _pages = new Dictionary<SectionVM, ContentPresenter>();

		public PlannerSettingsWindow(ApplicationSettingsBase settings, IOutlookFacade outlook)
		{
			_settings = settings ?? throw new ArgumentNullException(nameof(settings));
			_outlook = outlook;
			this.InitializeComponent();
			// OnLoaded unsubscribes itself, so the page is built once even if the window is loaded
			// again.
			this.Loaded += this.OnLoaded;
			this.Closed += this.OnClosed;
		}

		/// <summary>
		/// Set to <c>true</c> only by the setup path; handed on to the view model.
		/// </summary>
		public bool OpenedFromSetup { get; set; }

		/// <summary>
		/// Completes when the page is fully built, fails if it could not be, and is cancelled
		/// when the window closes first.
		/// </summary>
		public Task<PlannerSettingsViewModel> Ready => _ready.Task;

		/// <summary>
		/// Open on that page. If <see cref="Ready"/> has already passed, the selection is
		/// applied immediately; otherwise the page-build step applies it.
		/// </summary>
		public void OpenOn(Func<SectionVM, bool> section)
		{
			_openOn = section;
			// Until LoadSectionsAsync sets DataContext, the predicate is only stored, and the
			// build step applies it before the first page is shown.
			if (this.DataContext is PlannerSettingsViewModel vm)
			{
				SelectRequestedSection(vm);
			}
		}

		private void SelectRequestedSection(PlannerSettingsViewModel vm)
		{
			if (_openOn == null)
			{
				return;
			}

			// The first non-null matching section wins; if none matches, the current selection
			// stays.
			var requested = vm.Sections.FirstOrDefault(s => s != null && _openOn(s));
			if (requested != null)
			{
				vm.SelectedSection = requested;
			}
		}

		private async void OnLoaded(object sender, RoutedEventArgs e)
		{
			this.Loaded -= this.OnLoaded;

			// LoadSectionsAsync catches and reports its own build errors.
			await this.LoadSectionsAsync();
		}

		/// <summary>
		/// Builds the whole page, showing the activity bar while Outlook reads the folders it
		/// offers.
		/// </summary>
		private async Task LoadSectionsAsync()
		{
			var watch = Stopwatch.StartNew();
			long afterGather = 0;
			try
			{
				this.LoadingProgress.Start();
				// Yielding at ContextIdle lets the window render the activity bar before the
				// blocking Outlook work begins.
				await Dispatcher.Yield(DispatcherPriority.ContextIdle);

				// The folders of the planner's accounts are read ahead, on Outlook's main thread.
				if (_outlook is OutlookFacadeImpl live)
				{
					// A missing or non-string setting becomes null in the list, keeping the three
					// positions.
					var accountIds = new[] { "PrimaryAccountEntryId", "SecondaryAccountEntryId", "PersonalAccountEntryId" }
						.Select(key => _settings[key] as string)
						.ToList();
					await OutlookApplicationContext.RunOnMainThreadAsync(() => live.Prefetch(accountIds));
				}
				// The await can resume after the user closed the window; nothing is built then,
				// and OnClosed has already cancelled Ready.
				if (_closed)
				{
					return;
				}

				// The timing log splits here: time before this point is Outlook reading, time
				// after is page building.
				afterGather = watch.ElapsedMilliseconds;
				// OpenedFromSetup is copied once here, so changing it later does not reach this
				// view model.
				var vm = new PlannerSettingsViewModel(_settings, _outlook, Close) { OpenedFromSetup = OpenedFromSetup };

				// The selection is applied before DataContext is set and before the handler below
				// exists, so the first ShowSection shows the requested page directly.
				SelectRequestedSection(vm);
				this.DataContext = vm;
				// Every later selection change, from the list or from OpenOn, swaps the visible
				// page.
				vm.PropertyChanged += (s, args) =>
				{
					if (args.PropertyName == nameof(vm.SelectedSection))
					{
						ShowSection(vm.SelectedSection);
					}
				};

				ShowSection(vm.SelectedSection);
				// Only queues the first idle build step and returns at once.
				this.PrebuildSections(vm);

				this.LoadingOverlay.Visibility = Visibility.Collapsed;
				this.LoadingProgress.Stop();
				// TrySet, because OnClosed may already have cancelled the task.
				this._ready.TrySetResult(vm);
				Logger.LogInfo($"Settings: opened in {watch.ElapsedMilliseconds}ms " +
					$"({afterGather}ms reading Outlook, {watch.ElapsedMilliseconds - afterGather}ms building the pages).");
			}
			catch (Exception ex)
			{
				Logger.LogError("Could not open Settings.", ex);
				this._ready.TrySetException(ex);

				// Ready has already failed above, so a caller waiting on it is released either
				// way.
				if (_closed)
				{
					// The window closed before anything could be shown - a second dialog
					// about a window nobody can see would not be seen either.
					return;
				}

				MessageBox.Show(this, "MyPA could not read your Outlook folders to open Settings: " + ex.Message,
					"MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
				this.Close();
			}
		}

		private void OnClosed(object sender, EventArgs e)
		{
			// The view model drops unsaved edits, then checks whether to start planning, then is
			// disposed; if loading never finished there is no view model and all three steps are
			// skipped.
			if (this.DataContext is PlannerSettingsViewModel vm)
			{
				vm.DiscardIfUnsaved();
				vm.StartPlanningIfNewlyActivated();
			}

			if (this.DataContext is IDisposable disposable)
			{
				disposable.Dispose();
			}

			this._closed = true;
			// Covers closing while the loading bar was still running.
			this.LoadingProgress.Stop();
			this._ready.TrySetCanceled(); // a setup wizard waiting on a window that closed is unblocked, not left waiting
			this.Closed -= this.OnClosed;
		}

		/// <summary>
		/// Only one section's page is visible at a time.
		/// </summary>
		private void ShowSection(SectionVM section)
		{
			// A null selection leaves whatever is visible unchanged.
			if (section == null)
			{
				return;
			}

			// Creates and caches the page on first use.
			var page = this.PageFor(section);
			foreach (var other in this._pages.Values)
			{
				if (other != page)
				{
					other.Visibility = Visibility.Collapsed;
				}
			}

			page.Visibility = Visibility.Visible;
		}

		private ContentPresenter PageFor(SectionVM section)
		{
			if (this._pages.TryGetValue(section, out var page))
			{
				return page;
			}

			// New pages start collapsed so adding one to SectionHost never shows two pages at
			// once; callers set the visibility they want.
			page = new ContentPresenter { Content = section, Visibility = Visibility.Collapsed };
			this._pages[section] = page;
			this.SectionHost.Children.Add(page);
			return page;
		}

		/// <summary>
		/// The heavy pages (Accounts and Scheduling windows) are built ahead, one per dispatcher
		/// tick at ApplicationIdle: each is laid out while hidden and then collapsed unless it is
		/// the selected one. Building stops once the window has closed.
		/// </summary>
		private void PrebuildSections(PlannerSettingsViewModel vm)
		{
			// The list is fixed when called, so sections added later are not built ahead.
			var heavy = vm.Sections.Where(s => s is AccountsSectionVM || s is SchedulingWindowsSectionVM).ToList();

			// Each step queues the next only after finishing its own, so one page is built per
			// idle callback and input can run between them.
			void BuildNext(int index)
			{
				if (this._closed || index >= heavy.Count)
				{
					return;
				}

				this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
				{
					if (this._closed)
					{
						return;
					}

					var section = heavy[index];
					// A section the user already opened was built by ShowSection and is skipped.
					if (!this._pages.ContainsKey(section))
					{
						var watch = Stopwatch.StartNew();
						var page = this.PageFor(section);
						// Unlike Collapsed, Hidden still takes part in layout, so UpdateLayout
						// does the costly measuring now while nothing is visible.
						page.Visibility = Visibility.Hidden;
						page.UpdateLayout();
						// Only a page that is not the current selection is collapsed again.
						if ((this.DataContext as PlannerSettingsViewModel)?.SelectedSection != section)
						{
							page.Visibility = Visibility.Collapsed;
						}
						Logger.LogVerbose($"Settings: built the {section.Title} page ahead in {watch.ElapsedMilliseconds}ms.");
					}

					BuildNext(index + 1);
				}));
			}

			BuildNext(0);
		}

		private void OnSectionsSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (this.DataContext is PlannerSettingsViewModel vm && sender is ListBox lb &&
				lb.SelectedItem is SectionVM sel && vm.SelectedSection != sel)
			{
				vm.SelectedSection = sel;
			}
		}

		private void ClearPlanButton_Click(object sender, RoutedEventArgs e)
		{
			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}

			// Cancel is the default, so pressing Enter or closing the dialog leaves the plan
			// untouched.
			if (MessageBox.Show(this,
					"Remove every time block MyPA has added to your calendar?\n\n" +
					"Your tasks and meetings are not affected. A new plan is built the next time anything changes.",
					"Clear plan", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
					MessageBoxResult.Cancel) != MessageBoxResult.OK)
			{
				return;
			}

			// Replanning is held off while Clear runs; the using block ends the suspension even if
			// Clear throws.
			using (ReplanCoordinator.SuspendReplanning(false))
			{
				planner.Clear();
			}

			ReplanCoordinator.RequireManualReplan();
		}

		private void CopyLogPathButton_Click(object sender, RoutedEventArgs e)
		{
			// The path comes from the button's DataContext, so only a button bound to
			// AdvancedSectionVM yields one; any other context gives null and nothing happens.
			var path = (sender as FrameworkElement)?.DataContext is AdvancedSectionVM vm ? vm.LogFilePath : null;
			if (string.IsNullOrWhiteSpace(path))
			{
				return;
			}

			try
			{
				// Clipboard access can fail while another process holds the clipboard, so errors
				// become a warning.
				Clipboard.SetText(path);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to copy: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var folder = Logger.LogDirectory;
				if (string.IsNullOrWhiteSpace(folder))
				{
					return;
				}

				// CreateDirectory does nothing when the folder exists and otherwise makes sure the
				// shell has a folder to open.
				System.IO.Directory.CreateDirectory(folder);
				// UseShellExecute makes the shell open the folder in a file window instead of
				// trying to run it.
				Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Logger.LogError("Could not open the log folder.", ex);
				MessageBox.Show(this, "Unable to open the log folder: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void OpenHelpButton_Click(object sender, RoutedEventArgs e)
		{
			HelpWindowController.Show();
		}

		private void CopySupportEmailButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Clipboard.SetText("support@vendor.example");
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to copy: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void DeleteSweepTrainingButton_Click(object sender, RoutedEventArgs e)
		{
			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}
			// Cancel is the default here too, since the deletion cannot be undone.
			if (MessageBox.Show(this,
					"Delete everything Smart Sweep has learned on this computer?\n\n" +
					"Suggestions go back to their starting point and Smart Sweep learns again from your " +
					"next decisions. This cannot be undone.",
					"Delete Smart Sweep training", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
					MessageBoxResult.Cancel) != MessageBoxResult.OK)
			{
				return;
			}

			bool deleted;
			try
			{
				// False means Smart Sweep is currently training from the archive and nothing was
				// deleted.
				deleted = planner.DeleteSweepTraining();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to delete the training data: " + ex.Message, "MyPA",
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			MessageBox.Show(this,
				deleted ? "Smart Sweep's training data has been deleted."
					: "Smart Sweep is training from your archive at the moment. Try again once it has finished.",
				"MyPA", MessageBoxButton.OK, deleted ? MessageBoxImage.Information : MessageBoxImage.Information);
		}

		private void OnHyperlinkRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			if (e == null)
			{
				return;
			}

			// Handled is set before the null check, so the hyperlink never navigates inside the
			// window, even without a Uri.
			e.Handled = true;
			if (e.Uri == null)
			{
				return;
			}

			try
			{
				// The absolute URI goes to the shell, which opens it with the system's default
				// handler.
				Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to open link: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	}
}
