/*
 * Connects the main view to its view model and to app-wide services, and handles the view's direct
 * user input. The constructor wires element events, restores the sidebar width, resolves the view
 * model and gives it the delegates it calls to show dialogs. Loaded subscribes to the view model,
 * the tag service and the license service and makes the view the video frame sink; Unloaded undoes
 * each of these in turn. View model property changes are posted to the dispatcher queue, where
 * they drive the console auto-scroll, one-shot alert dialogs, the transport icon, the disc-reading
 * overlay and the plate bar. The remaining handlers cover the license banner, the drop zone border
 * and drops, file and folder pickers, the console tabs and log export, transport seeking, and the
 * output folder and tag buttons.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Services;
using LosslessExtract.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, LosslessExtract.Core.Services.Preview.IVideoFrameSink
{
	private int _videoSessionId = -1;
	/// <summary>
	/// Time of the last immediate console scroll; starting at MinValue makes the first LogOutput
	/// change always scroll at once.
	/// </summary>
	private DateTime _lastConsoleScroll = DateTime.MinValue;
	/// <summary>
	/// True while a delayed trailing scroll is pending, so a burst of log lines schedules at most
	/// one.
	/// </summary>
	private bool _consoleScrollQueued;

	public MainView()
	{
		// Must run first: the named elements that the next calls touch exist only after the XAML
		// is loaded.
		InitializeComponent();
		// The named elements' events are wired in code, once per view.
		AttachElementEventHandlers();

		// Initialize sidebar width from settings.
		double savedWidth = SettingsManager.Instance.SidebarWidth;
		// The saved value is clamped only to the fixed bounds here, for example a saved width
		// below SidebarMinWidth is raised to it; the window-dependent SidebarMaxWidth is applied
		// later by MainView_SizeChanged.
		double clampedWidth = Math.Clamp(savedWidth, SidebarMinWidth, SidebarAbsoluteMaxWidth);
		SetSidebarWidth(clampedWidth);

		// The view model comes from the app's service container; if ViewModel is null afterwards,
		// the dialog delegates below stay unassigned.
		DataContext = App.GetService<MainViewModel>();

		if (ViewModel != null)
		{
			// The view model invokes these delegates to open dialogs, so the dialogs themselves
			// stay in the view.
			ViewModel.ShowOverwriteDialog = ShowOverwriteDialogAsync;
			ViewModel.ShowCdOffsetDialog = ShowCdOffsetDialogAsync;
			ViewModel.ConfirmCommunityMismatch = ConfirmCommunityMismatchAsync;
			ViewModel.ConfirmCommunityReplace = ConfirmCommunityReplaceAsync;
			ViewModel.ShowCommunityOutcome = CommunityOutcomeDialog.ShowDialogAsync;
			// A community verdict or a badge setting changed a row outside its own bindings.
			ViewModel.FilesChanged += ViewModel.NotifyFileToolbarAggregates;
		}

		// Update drop zone border when size changes
		Loaded += MainView_Loaded;
		// Unloaded reverses each subscription that Loaded makes, so a view that is loaded again
		// does not receive duplicate events.
		Unloaded += MainView_Unloaded;
		SizeChanged += MainView_SizeChanged;
		// The dashed border is built from the drop zone's actual size, so it is rebuilt on every
		// resize of that element.
		DropZone.SizeChanged += (_, _) => UpdateDropBorderPath();
		VideoPreviewHost.SizeChanged += (_, _) => UpdateVideoPlateLayout();

		// Update trial display initially
		UpdateTrialDisplay();
	}

	/// <summary>
	/// Subscriptions are made here rather than in the constructor because Unloaded removes them, so
	/// that each load and unload pair stays balanced.
	/// </summary>
	private void MainView_Loaded(object sender, RoutedEventArgs e)
	{
		UpdateDropBorderPath();
		UpdateTrialDisplay();

		if (ViewModel != null)
		{
			// The preview service hands decoded frames to this view through the IVideoFrameSink
			// interface it implements.
			ViewModel.VideoPreviewService.FrameSink = this;
			// Subscribe to view model property changes
			ViewModel.PropertyChanged += ViewModel_PropertyChanged;
		}
		InitializePlate();
		TagService.PropertyChanged += TagService_PropertyChanged;
		// Subscribe to license service changes
		LicenseService.Instance.PropertyChanged += LicenseService_PropertyChanged;
		UpdateArtworkDisplay();
		InitializeTour();
	}

	private void MainView_Unloaded(object sender, RoutedEventArgs e)
	{
		// The sink is cleared only if it is still this view, so a sink set by someone else in the
		// meantime is left in place.
		if (ViewModel != null && ViewModel.VideoPreviewService.FrameSink == this)
			ViewModel.VideoPreviewService.FrameSink = null;

		PlateViewUnloaded();
		TagService.PropertyChanged -= TagService_PropertyChanged;
		LicenseService.Instance.PropertyChanged -= LicenseService_PropertyChanged;
		if (ViewModel != null)
			ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
	}

	private void TagService_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(TagService.AlbumArtwork))
		{
			// The update is posted to the view's dispatcher queue instead of running inline on
			// whatever thread raised the event.
			DispatcherQueue.TryEnqueue(UpdateArtworkDisplay);
		}
	}

	private void LicenseService_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only these two properties change the banner; other license property changes are ignored.
		if (e.PropertyName == nameof(LicenseService.Status) || e.PropertyName == nameof(LicenseService.DaysRemaining))
		{
			DispatcherQueue.TryEnqueue(() => UpdateTrialDisplay());
		}
	}

	private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(ViewModel.LogOutput))
		{
			// Throttle scrolling to once per 100ms to avoid UI lag during heavy output.
			var now = DateTime.UtcNow;
			// Throttle is on the enqueue, not on the scroll itself: a burst of log lines within
			// 100ms queues one scroll, and one more after the window brings its last lines into view.
			if (now - _lastConsoleScroll >= TimeSpan.FromMilliseconds(100))
			{
				_lastConsoleScroll = now;
				DispatcherQueue.TryEnqueue(ScrollConsoleToBottom);
			}
			else if (!_consoleScrollQueued)
			{
				_consoleScrollQueued = true;
				// Worked example: changes at 0, 30 and 60 ms scroll at 0, schedule one scroll
				// about 100 ms after the 30 ms change, and the 60 ms change finds the flag set and
				// does nothing. The continuation runs off the UI thread, so it goes back through
				// the dispatcher queue, where it clears the flag before scrolling.
				_ = Task.Delay(100).ContinueWith(_ => DispatcherQueue.TryEnqueue(() => { _consoleScrollQueued = false; ScrollConsoleToBottom(); }));
			}
		}
		else if (e.PropertyName == nameof(ViewModel.ShowingLicenseRequiredAlert) && ViewModel!.ShowingLicenseRequiredAlert)
		{
			// Alert flags act only when they turn true; each dialog method sets its flag back to
			// false, and that second change falls through here because the value is false.
			DispatcherQueue.TryEnqueue(async () => await ShowLicenseRequiredAlertAsync());
		}
		else if (e.PropertyName == nameof(ViewModel.ShowAACSSetupRequired) && ViewModel!.ShowAACSSetupRequired)
		{
			DispatcherQueue.TryEnqueue(async () => await ShowAACSSetupDialogAsync());
		}
		else if (e.PropertyName == nameof(ViewModel.ShowingAcoustIDNoResultsAlert) && ViewModel!.ShowingAcoustIDNoResultsAlert)
		{
			DispatcherQueue.TryEnqueue(async () => await ShowNoAlbumFoundDialogAsync());
		}
		else if (e.PropertyName == nameof(ViewModel.ShowingNoChapterSelectedAlert) && ViewModel!.ShowingNoChapterSelectedAlert)
		{
			DispatcherQueue.TryEnqueue(async () => await ShowNoChapterSelectedDialogAsync());
		}
		else if (e.PropertyName == nameof(ViewModel.IsPlaying) || e.PropertyName == nameof(ViewModel.IsInDiscMenu))
		{
			DispatcherQueue.TryEnqueue(() =>
			{
				// The button shows a stop icon while playing or while a disc menu is shown, and a
				// play icon otherwise.
				if (ViewModel?.IsPlaying == true || ViewModel?.IsInDiscMenu == true)
				{
					PlayPauseIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/stop_fill.png"));
				}
				else
				{
					PlayPauseIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/play_fill.png"));
				}
			});
		}
		else if (e.PropertyName == nameof(ViewModel.IsReadingDisc))
		{
			DispatcherQueue.TryEnqueue(() =>
			{
				bool isReading = ViewModel?.IsReadingDisc == true;
				// The reading overlay and the idle drop content are opposites: exactly one of them
				// is visible.
				ReadingDiscOverlay.Visibility = isReading ? Visibility.Visible : Visibility.Collapsed;
				DropZoneIdleContent.Visibility = isReading ? Visibility.Collapsed : Visibility.Visible;
			});
		}
		else if (e.PropertyName == nameof(ViewModel.PlateControls))
		{
			DispatcherQueue.TryEnqueue(UpdatePlateBar);
		}
		else if (e.PropertyName == nameof(ViewModel.PlatePictureOnItsWay))
		{
			// The null-conditional call skips this when no plate presentation exists yet.
			DispatcherQueue.TryEnqueue(() => _platePresentation?.PictureOrPlaybackChanged());
		}
	}

	private async Task ShowAACSSetupDialogAsync()
	{
		// The flag is reset before the dialog opens; an observable property does not raise a
		// change when set to the value it already holds, so a flag left true could not trigger the
		// dialog again.
		ViewModel!.ShowAACSSetupRequired = false;
		// The AACS setup guide.
		await SetupGuideDialog.ShowDialogAsync();
	}

	private async Task ShowNoAlbumFoundDialogAsync()
	{
		ViewModel!.ShowingAcoustIDNoResultsAlert = false;
		await NoAlbumFoundDialog.ShowDialogAsync();
	}

	private async Task ShowNoChapterSelectedDialogAsync()
	{
		ViewModel!.ShowingNoChapterSelectedAlert = false;
		await NoChapterSelectedDialog.ShowDialogAsync();
	}

	private async Task ShowLicenseRequiredAlertAsync()
	{
		// Reset the flag first
		ViewModel!.ShowingLicenseRequiredAlert = false;

		// The banner is refreshed after the dialog closes because a license may have been entered
		// in it.
		await LicenseDialog.ShowDialogAsync(expandForgotSerial: true);
		UpdateTrialDisplay();
	}

	#region License UI

	// The renewal dialog opens at most once per session.
	private bool _renewalRequiredDialogShown;

	/// <summary>
	/// Maps the license status to the banner: Licensed and Checking hide it, and each other branch
	/// sets the icon, text, colour and which one of the enter-license and renew links is visible.
	/// The final else covers any status that the branches above do not match.
	/// </summary>
	private void UpdateTrialDisplay()
	{
		var license = LicenseService.Instance;

		if (license.Status == LicenseService.LicenseStatus.Licensed ||
		    license.Status == LicenseService.LicenseStatus.Checking)
		{
			// Hide trial status when licensed or while checking
			TrialStatusPanel.Visibility = Visibility.Collapsed;
		}
		else if (license.Status == LicenseService.LicenseStatus.LicensedUpdateExpired)
		{
			TrialStatusPanel.Visibility = Visibility.Visible;
			TrialIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/clock_fill.png"));
			TrialStatusText.Text = "Your update plan has expired — renew to get the latest features.";
			TrialStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 149, 0));
			EnterLicenseLink.Visibility = Visibility.Collapsed;
			RenewLink.Visibility = Visibility.Visible;
		}
		else if (license.Status == LicenseService.LicenseStatus.LicensedIneligibleVersion)
		{
			TrialStatusPanel.Visibility = Visibility.Visible;
			TrialIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/exclamationmark_triangle_fill.png"));
			TrialStatusText.Text = "This version requires a renewal. Renew or reinstall your last eligible version.";
			TrialStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48));
			EnterLicenseLink.Visibility = Visibility.Collapsed;
			RenewLink.Visibility = Visibility.Visible;

			// Show blocking dialog once per session
			if (!_renewalRequiredDialogShown)
			{
				// The flag is set before the dialog is queued, so calls that arrive while the
				// dialog is still pending do not queue a second one.
				_renewalRequiredDialogShown = true;
				DispatcherQueue.TryEnqueue(async () =>
				{
					await RenewalRequiredDialog.ShowDialogAsync();
				});
			}
		}
		else if (license.Status == LicenseService.LicenseStatus.TrialExpired)
		{
			TrialStatusPanel.Visibility = Visibility.Visible;
			TrialIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/exclamationmark_triangle_fill.png"));
			// Both trial branches take their text from the license service rather than a fixed
			// string.
			TrialStatusText.Text = license.TrialStatusString;
			TrialStatusText.Foreground = new SolidColorBrush(Colors.Red);
			EnterLicenseLink.Visibility = Visibility.Visible;
			RenewLink.Visibility = Visibility.Collapsed;
		}
		else
		{
			TrialStatusPanel.Visibility = Visibility.Visible;
			TrialIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/clock_fill.png"));
			TrialStatusText.Text = license.TrialStatusString;
			TrialStatusText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 153, 153));
			EnterLicenseLink.Visibility = Visibility.Visible;
			RenewLink.Visibility = Visibility.Collapsed;
		}
	}

	private async void EnterLicenseLink_Click(object sender, RoutedEventArgs e)
	{
		// The banner is re-evaluated after the dialog closes, in case the license status changed.
		await LicenseDialog.ShowDialogAsync(false);
		UpdateTrialDisplay();
	}

	private async void CueTimeEditButton_Click(object sender, RoutedEventArgs e)
	{
		// The box edits the cue time of the chapter the transport is on; with none, or one the cue
		// editor does not list, it stays shut.
		_cueTimeChapter = ViewModel?.CurrentCueChapter;
		// The pattern match returns early when there is no current cue chapter or when CueTimeText
		// yields null for it.
		if (_cueTimeChapter is not { } chapter || CueTimeEditorDialog.CueTimeText(chapter.File, chapter.Key) is not { } time)
			return;
		// Set text manually to avoid XAML cursor position bug
		CueTimeEditTextBox.Text = time;
		CueTimeEditFlyout.Visibility = Visibility.Visible;

		// The handler keeps the box's right edge placed as the box resizes;
		// UpdateCueTimeEditBoxRight then applies it once for the current size.
		CueTimeEditTextBox.SizeChanged += OnCueTimeEditBoxSizeChanged;
		UpdateCueTimeEditBoxRight();

		// Focus the textbox and select all text
		await Task.Delay(50);
		CueTimeEditTextBox.Focus(FocusState.Programmatic);
		CueTimeEditTextBox.SelectAll();
	}

	#endregion

	private void RenewLink_Click(object sender, RoutedEventArgs e)
	{
		// The hardware fingerprint goes into the query string; shell execution lets the system
		// open the address in the default browser, and any failure is swallowed.
		string renewUrl = $"https://licensing.example/renew?fp={LicenseService.Instance.HardwareFingerprint}";
		try
		{
			Process.Start(new ProcessStartInfo
			{
				FileName = renewUrl,
				UseShellExecute = true
			});
		}
		catch
		{
			// Ignore if we can't open browser
		}
	}

	private void MainView_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Ensure sidebar doesn't exceed max allowed width after window resize
		double maxWidth = SidebarMaxWidth();
		// The clamp is skipped during a drag so the drag logic keeps control of the width until it
		// ends.
		if (!_sidebarDragging && SidebarColumn.Width.Value > maxWidth)
		{
			SetSidebarWidth(maxWidth);
		}
	}

	private void UpdateDropBorderPath()
	{
		// Before the first layout the sizes are zero, and the geometry would have a negative
		// height, so nothing is drawn.
		if (DropZone.ActualWidth == 0 || DropZone.ActualHeight == 0)
			return;

		// Design: borderPath at x=19, y=75, width=321, height=163, cornerRadius=12
		// DropZone: Width=359, Height=258, Padding=(19,75,19,20)
		const int leftOffset = 19;
		const int topOffset = 75;
		const int bottomPadding = 20;
		const int cornerRadius = 12;

		// The same inset applies on both sides. With the design size of 359 by 258, the width is
		// 359 - 38 = 321 and the height is 258 - 75 - 20 = 163, matching the design comment.
		double rectWidth = DropZone.ActualWidth - leftOffset * 2;
		double rectHeight = DropZone.ActualHeight - topOffset - bottomPadding;

		var geometry = new PathGeometry();
		// The figure starts just after the top-left curve and runs clockwise through four edges
		// and four arcs of radius 12, with the last arc returning to this start point.
		var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(leftOffset + cornerRadius, topOffset) };

		// Top edge
		figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(leftOffset + rectWidth - cornerRadius, topOffset) });
		// Top-right corner
		figure.Segments.Add(new ArcSegment
		{
			Point = new Windows.Foundation.Point(leftOffset + rectWidth, topOffset + cornerRadius),
			Size = new Windows.Foundation.Size(cornerRadius, cornerRadius),
			SweepDirection = SweepDirection.Clockwise
		});
		// Right edge
		figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(leftOffset + rectWidth, topOffset + rectHeight - cornerRadius) });
		// Bottom-right corner
		figure.Segments.Add(new ArcSegment
		{
			Point = new Windows.Foundation.Point(leftOffset + rectWidth - cornerRadius, topOffset + rectHeight),
			Size = new Windows.Foundation.Size(cornerRadius, cornerRadius),
			SweepDirection = SweepDirection.Clockwise
		});
		// Bottom edge
		figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(leftOffset + cornerRadius, topOffset + rectHeight) });
		// Bottom-left corner
		figure.Segments.Add(new ArcSegment
		{
			Point = new Windows.Foundation.Point(leftOffset, topOffset + rectHeight - cornerRadius),
			Size = new Windows.Foundation.Size(cornerRadius, cornerRadius),
			SweepDirection = SweepDirection.Clockwise
		});
		// Left edge
		figure.Segments.Add(new LineSegment { Point = new Windows.Foundation.Point(leftOffset, topOffset + cornerRadius) });
		// Top-left corner
		figure.Segments.Add(new ArcSegment
		{
			Point = new Windows.Foundation.Point(leftOffset + cornerRadius, topOffset),
			Size = new Windows.Foundation.Size(cornerRadius, cornerRadius),
			SweepDirection = SweepDirection.Clockwise
		});

		geometry.Figures.Add(figure);
		DropBorderPath.Data = geometry;
	}

	private void DropZone_DragOver(object sender, DragEventArgs e)
	{
		// While the video picture is showing, the drop zone refuses drops, and the enter, leave
		// and drop handlers leave the border alone.
		if (IsVideoPictureUp)
		{
			e.AcceptedOperation = DataPackageOperation.None;
			return;
		}

		e.AcceptedOperation = DataPackageOperation.Copy;
		if (e.DragUIOverride != null)
		{
			e.DragUIOverride.Caption = "Drop to extract";
			e.DragUIOverride.IsCaptionVisible = true;
			e.DragUIOverride.IsContentVisible = true;
		}
	}

	private void DropZone_DragEnter(object sender, DragEventArgs e)
	{
		if (IsVideoPictureUp)
			return;
		DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 0, 122, 255)); // Accent color
	}

	private void DropZone_DragLeave(object sender, DragEventArgs e)
	{
		if (IsVideoPictureUp)
			return;
		DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(77, 128, 128, 128)); // Separator color
	}

	private async void DropZone_Drop(object sender, DragEventArgs e)
	{
		if (IsVideoPictureUp)
			return;
		// Restores the idle border stroke, the same one DragLeave sets.
		DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(77, 128, 128, 128));

		// Cap the number of paths we'll process from a single drop to avoid a
		// runaway loop if the user accidentally drags their entire drive.
		const int maxDroppedPaths = 1000;

		// Drops that carry no storage items, such as plain text, are ignored.
		if (e.DataView.Contains(StandardDataFormats.StorageItems))
		{
			var items = await e.DataView.GetStorageItemsAsync();

			// Collect every dropped path (file or folder).
			var paths = new List<string>();
			foreach (var item in items)
			{
				// Items past the first 1000 usable paths are dropped; items with an empty path are
				// skipped and do not count toward the cap.
				if (paths.Count >= maxDroppedPaths) break;
				string? path = item.Path;
				if (!string.IsNullOrEmpty(path)) paths.Add(path);
			}

			// Dropping exactly one folder is the familiar "analyze this disc /
			// rip folder" flow and expands children on analysis. Dropping one or
			// more files, or multiple folders, just queues them collapsed.
			bool singleFolder = paths.Count == 1 && Directory.Exists(paths[0]);

			// Each add is awaited before the next, so items are queued in drop order.
			foreach (var item in paths)
			{
				if (singleFolder)
				{
					await ViewModel!.AddFolderAsync(item, expandOnAnalysis: true);
				}
				else
				{
					await ViewModel!.AddFileAsync(item);
				}
			}
		}
	}

	#region File Handling

	private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
	{
		await ShowOpenFilePickerAsync();
	}

	private async void OpenAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
	{
		args.Handled = true;
		await ShowOpenFilePickerAsync();
	}

	private async Task ShowOpenFilePickerAsync()
	{
		var window = App.Current.MainWindow;
		if (window == null) return;

		// The native picker needs the owner window's handle, which is why no window means no
		// picker.
		var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);

		var paths = await LosslessExtract.Services.FileOpenDialog.PickFilesAsync(hwnd);
		foreach (var path in paths)
		{
			// Each chosen file is added in turn; an empty selection adds nothing.
			await ViewModel!.AddFileAsync(path);
		}
	}

	private async void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
	{
		await ShowOpenFolderPickerAsync();
	}

	private async void OpenFolderAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
	{
		args.Handled = true;
		await ShowOpenFolderPickerAsync();
	}

	private async Task ShowOpenFolderPickerAsync()
	{
		// This method checks ViewModel up front, unlike the file picker path.
		if (ViewModel == null) return;

		var window = App.Current.MainWindow;
		if (window == null) return;

		var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);

		var paths = await LosslessExtract.Services.FolderOpenDialog.PickFoldersAsync(hwnd);

		// A single chosen folder expands on analysis (the "analyze this disc /
		// rip folder" flow); several folders queue collapsed, matching the drop
		// path's single-folder-vs-many distinction.
		bool expandOnAnalysis = paths.Count == 1;
		foreach (var path in paths)
		{
			// Example: picking one folder passes true and expands it on analysis; picking three
			// passes false for each.
			await ViewModel.AddFolderAsync(path, expandOnAnalysis);
		}
	}

	#endregion

	#region Tab Switching

	private void ArtworkRadioButton_Checked(object sender, RoutedEventArgs e)
	{
		if (ViewModel != null)
		{
			// The tab choice is stored in the view model, and both panels are toggled here so that
			// exactly one of them is visible.
			ViewModel.SelectedTab = LosslessExtract.ViewModels.ConsoleTab.Artwork;
			ArtworkTab.Visibility = Visibility.Visible;
			ConsoleTab.Visibility = Visibility.Collapsed;
		}
	}

	private void ConsoleRadioButton_Checked(object sender, RoutedEventArgs e)
	{
		if (ViewModel != null)
		{
			ViewModel.SelectedTab = LosslessExtract.ViewModels.ConsoleTab.Console;
			ArtworkTab.Visibility = Visibility.Collapsed;
			ConsoleTab.Visibility = Visibility.Visible;

			// Scroll to bottom when switching to console
			ScrollConsoleToBottom();
		}
	}

	private void ClearLogButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;
		ViewModel.ClearLogCommand.Execute(null);
	}

	private async Task<string?> AskForConsoleLogDescriptionAsync()
	{
		// The box is built in code so its text can be read after the dialog closes.
		var textBox = new TextBox
		{
			PlaceholderText = "I was trying to extract…",
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			MinHeight = 90,
			Width = 420,
			FontSize = 12,
			Margin = new Thickness(0, 8, 0, 0)
		};

		var dialog = new ContentDialog
		{
			Title = "Describe the problem",
			Content = new StackPanel
			{
				Children =
				{
					new TextBlock
					{
						Text = "Please include the source type if relevant, such as DVD, Blu-ray, audio CD, disc image, or video file. Do not include personal, billing, or contact information in this description.",
						TextWrapping = TextWrapping.Wrap,
						Width = 420
					},
					textBox
				}
			},
			PrimaryButtonText = "Submit & Save Log",
			SecondaryButtonText = "Save Exported File",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = XamlRoot!
		};

		var result = await dialog.ShowAsync();
		// Only Cancel returns null; the primary and secondary buttons both return the description,
		// so the caller treats them alike.
		if (result == ContentDialogResult.None)
			return null;

		// A blank description is replaced with a placeholder, so the caller's blank check only
		// stops a cancelled dialog.
		return string.IsNullOrWhiteSpace(textBox.Text) ? "(No issue summary provided.)" : textBox.Text.Trim();
	}

	private async void ExportLogButton_Click(object sender, RoutedEventArgs e)
	{
		// The flow is: ask for a description, write the log to a temp file, let the user save a
		// copy, then offer the share routes for the temp file. Cancelling the dialog or the save
		// picker ends it before sharing.
		var description = await AskForConsoleLogDescriptionAsync();
		if (string.IsNullOrWhiteSpace(description) || ViewModel == null) return;

		var window = App.Current.MainWindow;
		if (window == null) return;

		// The name carries a local timestamp, so exports made in different seconds do not collide
		// in the temp folder.
		var filePath = Path.Combine(Path.GetTempPath(), $"Lossless_console_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
		var content = $"You Said:{Environment.NewLine}{description}{Environment.NewLine}{Environment.NewLine}" +
					  $"Lossless Console Output{Environment.NewLine}{ViewModel.LogOutput}";
		// This is the support submission: a short body with the user's summary and a hardware
		// snapshot attachment, kept apart from the full console text.
		var log = new LosslessExtract.Services.SupportLogFile
		{
			Body = $"Support submission{Environment.NewLine}User summary:{Environment.NewLine}{description}",
			FileName = $"Lossless_console_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
			Attachments = new[]
			{
				new LosslessExtract.Services.SupportLogAttachment(
					await LosslessExtract.Services.SupportAttachments.HardwareSnapshotAsync(),
					"Hardware recommendations at log time (Lossless_recommendations.json)")
			}
		};
		var cancellationToken = new CancellationTokenSource().Token;

		try
		{
			// The temp copy is written first because the share routes below use this path, not the
			// location the user saves to.
			await File.WriteAllTextAsync(filePath, content, cancellationToken);

			var savePicker = new Windows.Storage.Pickers.FileSavePicker
			{
				SuggestedFileName = Path.GetFileNameWithoutExtension(filePath),
				DefaultFileExtension = ".txt"
			};
			savePicker.FileTypeChoices.Add("Text Files", new List<string> { ".txt" });
			// A picker created from a desktop app must be tied to the owner window's handle before
			// it is shown.
			WinRT.Interop.InitializeWithWindow.Initialize(savePicker, WinRT.Interop.WindowNative.GetWindowHandle(window));

			var saveFile = await savePicker.PickSaveFileAsync();
			if (saveFile != null && !string.IsNullOrEmpty(saveFile.Path))
			{
				await File.WriteAllTextAsync(saveFile.Path, content, cancellationToken);
			}
			else
			{
				return;
			}
		}
		catch (Exception ex)
		{
			// Any failure while writing or picking shows the message and skips the sharing step.
			await ShowConsoleExportErrorAsync(ex);
			return;
		}

		// Each lambda wraps one share route for the same temp file and content; the synchronous
		// routes are paired with true to fit the same result shape as the asynchronous ones.
		await LosslessExtract.Services.OpenShareWindows.RunCloudAsync(
			() => LosslessExtract.Services.SupportLogSubmitter.SubmitAsync(this.XamlRoot, filePath, log),
			() => LosslessExtract.Services.OpenShareWindows.ComposeEmailAsync("support@vendor.example", "Support Request", content, filePath),
			() => LosslessExtract.Services.OpenShareWindows.TellFriendsAsync("Lossless Console Log", content, filePath),
			() => (LosslessExtract.Services.OpenShareWindows.OpenMessages("Lossless", content, filePath), true),
			() => (LosslessExtract.Services.OpenShareWindows.OpenNearbyShare(filePath), true),
			() => (LosslessExtract.Services.OpenShareWindows.ShowFile(filePath), true));
	}

	private async Task ShowConsoleExportErrorAsync(Exception error)
	{
		var dialog = new ContentDialog
		{
			Title = "Export Failed",
			Content = $"Lossless could not export the console log.\n\n{error.Message}",
			CloseButtonText = "OK",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = XamlRoot!
		};

		await dialog.ShowAsync();
	}

	private void ScrollConsoleToBottom()
	{
		if (ConsoleScrollViewer != null)
		{
			// Scrolling to ScrollableHeight places the last line at the bottom; animation is
			// disabled so repeated calls do not stack animations.
			ConsoleScrollViewer.ChangeView(null, ConsoleScrollViewer.ScrollableHeight, null, true);
		}
	}

	#endregion

	#region Transport

	private void BackwardButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;
		ViewModel.SkipBackwardCommand.Execute(null);
	}

	private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;
		ViewModel.TogglePlaybackCommand.Execute(null);
	}

	private void ForwardButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;
		ViewModel.SkipForwardCommand.Execute(null);
	}

	private void PlaybackSlider_PointerPressed(object sender, PointerRoutedEventArgs e)
	{
		// While this flag is set, value changes come from the user dragging and so do seek.
		_isUserSeekingPlayback = true;
	}

	private void PlaybackSlider_PointerReleased(object sender, PointerRoutedEventArgs e)
	{
		_isUserSeekingPlayback = false;
		if (ViewModel != null)
		{
			// The final position is sent on release even if ValueChanged has already sought during
			// the drag.
			ViewModel.SeekTo(PlaybackSlider.Value);
		}
	}

	private void PlaybackSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
	{
		// Only seek if user is actively dragging (not from programmatic updates)
		if (_isUserSeekingPlayback && ViewModel != null)
		{
			ViewModel.SeekTo(e.NewValue);
		}
	}

	#endregion

	#region Buttons

	private void ClearAllButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;
		ViewModel.ClearFilesCommand.Execute(null);
	}

	private void OutputPath_PointerEntered(object sender, PointerRoutedEventArgs e)
	{
		OutputPathHoverFill.Background = new SolidColorBrush(ColorHelper.FromArgb(22, 255, 255, 255));
	}

	private void OutputPath_PointerExited(object sender, PointerRoutedEventArgs e)
	{
		OutputPathHoverFill.Background = new SolidColorBrush(Colors.Transparent);
	}

	private void OutputPath_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
	{
		// The folder is opened through the shell only when a path is set and still exists on disk;
		// launch errors are ignored.
		if (ViewModel?.OutputDirectory != null && Directory.Exists(ViewModel.OutputDirectory))
		{
			try
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = ViewModel.OutputDirectory,
					UseShellExecute = true,
					Verb = "open"
				});
			}
			catch (Exception)
			{
				// Ignore if we can't open the folder
			}
		}
	}

	private async void ChooseFolderButton_Click(object sender, RoutedEventArgs e)
	{
		if (ViewModel == null) return;

		var window = App.Current.MainWindow;
		if (window == null) return;

		var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
		// A null or empty result means the picker was cancelled, and the output directory is left
		// unchanged.
		string? path = await LosslessExtract.Services.FolderOpenDialog.PickFolderAsync(hwnd);
		if (!string.IsNullOrEmpty(path))
		{
			ViewModel.OutputDirectory = path;
		}
	}

	private async void TagsButton_Click(object sender, RoutedEventArgs e)
	{
		// The fetch runs through the tag service's async command, so its state is tracked by that
		// command.
		await TagService.FetchTagsCommand.ExecuteAsync(null);
	}

	private async void TagBadge_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
	{
		if (sender is not FrameworkElement element) return;
		// The link comes from the element's Tag; a missing or blank Tag does nothing.
		var link = element.Tag?.ToString();
		if (string.IsNullOrWhiteSpace(link)) return;

		await Windows.System.Launcher.LaunchUriAsync(new Uri(link));
	}

	#endregion
}
