using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Services;
using LosslessExtract.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;

namespace LosslessExtract.Views;

/// <summary>
/// The <c>ContentDialog</c> used to find album metadata and apply it as tags.
/// </summary>
public sealed partial class TagSearchDialog : ContentDialog
{
    private BarcodeScanService? _scanner;
    private List<string> _renderedCameraIds = new();

    private readonly TagService _tagService;
    private readonly MainViewModel _viewModel;
    private byte[]? _previewArtwork;
    private bool _artworkFetchFailed;
    private string? _selectedReleaseId;

    private List<CoverArtImage> _artworkChoices = new();
    private readonly Dictionary<string, byte[]> _artworkThumbnails = new();
    private string? _selectedArtworkChoice;
    private bool _isLoadingChosenArtwork;
    private string? _artworkFailureDetail;

    private bool _artworkPickedByUser;

    private CancellationTokenSource? _artworkChoiceCts;

    private byte[]? _fullSizeArtworkData;

    private int _fullSizeSession;

    // Set when the dialog is reopened after a track-count mismatch, so the 'Ready to
    // apply' line from the save that preceded the prompt isn't thrown away before this
    // dialog has had a chance to show it.
    private static bool _preserveConfirmationOnce;

    // True while PrefillAlbumForm() writes the fields, so their TextChanged handlers stay quiet.
    private bool _prefilling;

    // Form baselines for the changed-field tint; captured in PrefillAlbumForm().
    private string _artistBaseline = "";
    private string _albumBaseline = "";
    private string _yearBaseline = "";
    private string _albumArtistBaseline = "";
    private string _genreBaseline = "";

    // Border color for fields that differ from the captured baseline.
    private static readonly SolidColorBrush AmberBrush =
        new(Microsoft.UI.ColorHelper.FromArgb(255, 0xF5, 0xA6, 0x23));

    // Which output group the Album Tags form is currently showing; 0-based index into
    // _tagFormGroups.
    private int _tagFormGroupIndex;
    // The target source's output groups; empty list for a normal disc.
    private List<ChapterMetadataManager.ChapterGroup> _tagFormGroups = new();
    // Whether the selected group keeps its own album fields rather than the shared ones.
    private bool _tagFormGroupOwn;
    // The Album Tags track-title fields' baseline values, keyed by chapter key; a change
    // commits a per-disc chapter title override.
    private Dictionary<string, string> _trackBaseline = new();
    // The DiscID the form's track-title edits target, captured in ReloadTagFormTracks().
    private string? _trackDiscID;

    /// <summary>Initializes a new instance of the <see cref="TagSearchDialog"/> class.</summary>
    public TagSearchDialog()
    {
        this.InitializeComponent();
        Resources["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0);

        // Remove the ContentDialog's default background/border to let our custom border show.
        this.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        this.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);

        _tagService = App.GetService<TagService>();
        _viewModel = App.GetService<MainViewModel>();

        // PrepareTagPanel sees the one-shot flag, and the flag is then cleared at once, so only
        // the next dialog after a mismatch keeps the confirmation.
        _viewModel.PrepareTagPanel(preserveConfirmation: _preserveConfirmationOnce);
        _preserveConfirmationOnce = false;
        SetupSourcePicker();
        UseTargetArtworkAsSourceArtwork();
        // Seed the form's chapter rows from whatever file the Album Tags panel starts on
        ReloadTagFormGroups();

        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Track edits still in the fields are committed on close, and the camera is released, so
        // neither outlives the dialog.
        Closed += (s, e) =>
        {
            CommitTrackEdits();
            CloseScanOverlay();
            // Unhooking matters because the view model is a shared service. Left hooked, it would
            // keep this closed dialog alive and keep calling into it.
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        };
        UpdateApplyConfirmationText();
        UpdateSourcePickerVisuals();
        UpdateScanButtonState();
        UpdateBarcodeChip();

        RestorePreviousState();

#pragma warning disable
        // Discogs and Apple bring their images inside the release response, so the artwork index
        // is only loaded for a MusicBrainz release.
        if (_selectedReleaseId != null && SelectedResultSource == TagSource.MusicBrainz)
        {
            // This call is started and not awaited, so the constructor returns while the artwork
            // index loads. The call re-checks the selected id before it touches the strip.
            LoadArtworkChoicesAsync(_selectedReleaseId);
        }
#pragma warning restore

        // Enable/disable search button based on text
        ArtistTextBox.TextChanged += TextBox_TextChanged;
        AlbumTextBox.TextChanged += TextBox_TextChanged;
    }

    /// <summary>
    /// Switches the metadata service and repaints the toggle.
    /// </summary>
    private void SourceSegment_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string source })
        {
            return;
        }
        SettingsManager.Instance.TagMetadataSource = source;
        UpdateSourcePickerVisuals();
    }

    private void UpdateSourcePickerVisuals()
    {
        var source = SettingsManager.Instance.TagMetadataSource;
        StyleSegment(MusicBrainzSegment, MusicBrainzSegmentLabel, source == "musicbrainz");
        StyleSegment(AppleSegment, AppleSegmentLabel, source == "apple");
        StyleSegment(DiscogsSegment, DiscogsSegmentLabel, source == "discogs");

        // The service marks are white on the accent fill while selected, else the label's
        // primary brush.
        Brush discogsFill = source == "discogs"
            ? new SolidColorBrush(Microsoft.UI.Colors.White)
            : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        foreach (var part in DiscogsMarkCanvas.Children.OfType<Microsoft.UI.Xaml.Shapes.Path>())
        {
            part.Fill = discogsFill;
        }

        Brush appleFill = source == "apple"
            ? new SolidColorBrush(Microsoft.UI.Colors.White)
            : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        foreach (var part in AppleMarkCanvas.Children.OfType<Microsoft.UI.Xaml.Shapes.Path>())
        {
            part.Fill = appleFill;
        }
        UpdateScanButtonState();
    }

    private static void StyleSegment(Button segment, TextBlock label, bool selected)
    {
        segment.Background = selected
            ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            : (Brush)Application.Current.Resources["ControlFillColorDefaultBrush"];
        label.Foreground = selected
            ? new SolidColorBrush(Microsoft.UI.Colors.White)
            : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
        label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Drops cover-art choices tied to a release that is no longer selected, so old choices
    /// never appear under a different release.
    /// </summary>
    private void ResetArtworkChoices()
    {
        // Cancelling stops a large-image fetch for the old release. Its catch then leaves the
        // preview and the loading flag alone.
        _artworkChoiceCts?.Cancel();
        _artworkChoiceCts = null;
        _artworkChoices = new List<CoverArtImage>();
        _artworkThumbnails.Clear();
        _selectedArtworkChoice = null;
        _isLoadingChosenArtwork = false;
        _artworkFailureDetail = null;
        // The user-pick flag is per release. A new release starts out taking its front cover.
        _artworkPickedByUser = false;
        RebuildArtworkStrip();
        UpdateSaveButtonState();
    }

    private async Task LoadArtworkChoicesAsync(string releaseId)
    {
        var images = new List<CoverArtImage>();
        string? failure = null;
        try
        {
            images = await App.GetService<MusicBrainzService>().FetchCoverArtIndexAsync(releaseId);
            if (images.Count == 0)
            {
                failure = "Cover Art Archive has no images for this release";
            }
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            _tagService.Log?.Invoke($"⚠️ Could not fetch cover artwork: {ex.Message}");
        }

        // Results for a release the user has already left are dropped. Otherwise they would
        // replace the strip and choices of the release now selected.
        if (_selectedReleaseId != releaseId)
        {
            return; // A newer release was selected while this was in flight.
        }

        _artworkChoices = images;
        _artworkFailureDetail = failure;
        // The front image is preferred, then the first image, and with none the choice is null.
        _selectedArtworkChoice = images.FirstOrDefault(i => i.IsFront)?.Id ?? images.FirstOrDefault()?.Id;
        RebuildArtworkStrip();

        // Zero or one image shows no strip, so no thumbnails are fetched.
        if (images.Count <= 1)
        {
            return; // One image already loaded into the main preview; a strip adds nothing.
        }
        await FetchStripThumbnailsAsync(releaseId, images);
    }

    /// <summary>
    /// Fetches a Discogs release and hands it to the shared application path.
    /// </summary>
    private async Task LoadDiscogsReleaseAsync(string id)
    {
        try
        {
            var (album, images) = await App.GetService<DiscogsService>().FetchReleaseAsync(id);
            await ApplyFetchedReleaseAsync(id, album, images);
        }
        catch (Exception ex)
        {
            ReportReleaseFailure(id, ex);
        }
    }

    /// <summary>
    /// Fetches an Apple Music release and hands it to the same application path Discogs
    /// results use.
    /// </summary>
    private async Task LoadAppleAlbumAsync(string id, int? preferredTrackCount)
    {
        try
        {
            var (album, images) = await App.GetService<AppleMusicService>()
                .FetchAlbumAsync(id, preferredTrackCount);
            await ApplyFetchedReleaseAsync(id, album, images);
        }
        catch (Exception ex)
        {
            ReportReleaseFailure(id, ex);
        }
    }

    /// <summary>
    /// Applies a release that arrived fully formed: details, the full artwork list, and the
    /// front image as the main preview. Shared by Discogs and Apple.
    /// </summary>
    private async Task ApplyFetchedReleaseAsync(string id, AlbumMetadata album,
        List<CoverArtImage> images)
    {
        // Apple and Discogs fetches both end here, so this one check guards both paths against a
        // stale release overwriting SelectedAlbum.
        if (_selectedReleaseId != id)
        {
            return; // The user picked another result while this one was fetching.
        }
        _tagService.SelectedAlbum = album;
        UpdateSelectedAlbumInfo();
        UpdateSaveButtonState();
        ReloadTagFormTracks();
        _artworkChoices = images;
        _selectedArtworkChoice = images.FirstOrDefault(i => i.IsFront)?.Id
            ?? images.FirstOrDefault()?.Id;
        // An empty image list counts as a failure, so the "No artwork" panel and its detail show
        // instead of the loading state.
        _artworkFetchFailed = images.Count == 0;
        _artworkFailureDetail = images.Count == 0 ? "This release has no artwork" : null;
        RebuildArtworkStrip();
        UpdateArtworkPreview();

        var chosen = images.FirstOrDefault(i => i.IsFront) ?? images.FirstOrDefault();
        if (chosen is null)
        {
            _tagService.UseReleaseCover(null);
            return;
        }
        try
        {
            var data = await App.GetService<MusicBrainzService>()
                .FetchImageDataAsync(chosen.LargeUrl);
            // The main image can arrive after the user moves on, so it is only written to the
            // preview and to the tag service if the release is still selected.
            if (_selectedReleaseId == id)
            {
                _previewArtwork = data;
                _tagService.UseReleaseCover(data);
                UpdateArtworkPreview();
                UpdateSaveButtonState();
            }
        }
        catch
        {
            // The strip's thumbnails below still render. A cover that could not be fetched is as
            // none: the source's own artwork goes back and the preview shows "No artwork".
            if (_selectedReleaseId == id)
            {
                _tagService.UseReleaseCover(null);
                _artworkFetchFailed = true;
                UpdateArtworkPreview();
            }
        }

        if (images.Count > 1)
        {
            await FetchStripThumbnailsAsync(id, images);
        }
    }

    private void ReportReleaseFailure(string id, Exception ex)
    {
        if (_selectedReleaseId != id)
        {
            return;
        }
        _tagService.Log?.Invoke($"⚠️ Release fetch failed: {ex.Message}");
        _artworkFetchFailed = true;
        _artworkFailureDetail = ex.Message;
        UpdateArtworkPreview();
    }

    private async Task FetchStripThumbnailsAsync(string releaseId, List<CoverArtImage> images)
    {
        var mb = App.GetService<MusicBrainzService>();
        // All thumbnails are requested at once. Each one fills its own cell as it lands, so slow
        // images do not hold back the others.
        await Task.WhenAll(images.Select(async image =>
        {
            try
            {
                var data = await mb.FetchImageDataAsync(image.ThumbnailUrl);
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (_selectedReleaseId != releaseId)
                    {
                        return; // Choices were cleared or replaced; this strip is gone.
                    }
                    _artworkThumbnails[image.Id] = data;
                    // Filling the one cell in place, rather than rebuilding the strip each
                    // time a thumbnail lands, leaves nothing to reorder.
                    UpdateStripThumbnail(image.Id, data);
                });
            }
            catch
            {
                // A missing thumbnail just leaves its slot empty.
            }
        }));
    }

    /// <summary>
    /// Rebuilds the strip with one slot per image. Every image gets a button with a
    /// placeholder until its thumbnail arrives; a failed request just leaves that slot empty.
    /// </summary>
    private void RebuildArtworkStrip()
    {
        ArtworkStripHost.Children.Clear();
        // A strip appears only with two or more images. With one image the main preview already
        // shows it.
        bool hasChoices = _artworkChoices.Count > 1;
        ArtworkStripPanel.Visibility =
            hasChoices ? Visibility.Visible : Visibility.Collapsed;
        if (!hasChoices)
        {
            return;
        }

        // The count line is blank when the release's source can no longer be found in the search
        // results.
        ArtworkStripCount.Text = SelectedResultSource?.ArtworkHostName() is { } host
            ? $"{_artworkChoices.Count} images on {host}"
            : string.Empty;

        foreach (var choice in _artworkChoices)
        {
            var thumb = new Microsoft.UI.Xaml.Controls.Image { Stretch = Stretch.UniformToFill };
            if (_artworkThumbnails.TryGetValue(choice.Id, out var data))
            {
                _ = SetImageSourceAsync(thumb, data);
            }

            var border = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(3),
                Child = thumb
            };

            var cell = new Button
            {
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Content = border,
                Tag = choice.Id
            };
            ToolTipService.SetToolTip(cell, choice.Label);
            // Each cell captures its own choice, so a click always selects the image that cell
            // shows.
            cell.Click += (_, _) => ChooseArtwork(choice);
            ArtworkStripHost.Children.Add(cell);
        }

        UpdateStripSelectionRing();
        UpdateStripSelectedLabel();
    }

    /// <summary>Fills in one strip cell once its thumbnail arrives, looked up by image id via
    /// the cell's <see cref="FrameworkElement.Tag"/>.</summary>
    private void UpdateStripThumbnail(string choiceId, byte[] data)
    {
        // Cells are found by the image id in Tag, so a thumbnail for an id no longer in the strip
        // finds nothing and is dropped.
        var cell = ArtworkStripHost.Children.OfType<Button>()
            .FirstOrDefault(b => (string?)b.Tag == choiceId);
        if (cell?.Content is not Border border || border.Child is not Microsoft.UI.Xaml.Controls.Image image)
        {
            return;
        }
        _ = SetImageSourceAsync(image, data);
    }

    /// <summary>Draws the accent ring around the chosen strip cell, clearing the rest, so the
    /// selection is visible before the full-size image loads under it.</summary>
    private void UpdateStripSelectionRing()
    {
        foreach (var cell in ArtworkStripHost.Children.OfType<Button>())
        {
            if (cell.Content is not Border border)
            {
                continue;
            }
            bool selected = (string?)cell.Tag == _selectedArtworkChoice;
            border.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1);
            border.BorderBrush = selected
                ? (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
                : (Brush)Application.Current.Resources["ControlStrokeColorDefaultBrush"];
        }
    }

    /// <summary>The small line above the strip names the selected image, since the ring
    /// alone doesn't say what it marks.</summary>
    private void UpdateStripSelectedLabel()
    {
        var chosen = _artworkChoices.FirstOrDefault(c => c.Id == _selectedArtworkChoice);
        ArtworkStripLabel.Text = chosen?.Label ?? string.Empty;
    }

    /// <summary>
    /// Swaps the main preview to the chosen image: its thumbnail at once, then the large
    /// image when it arrives. A failed fetch leaves the current preview in place.
    /// </summary>
    private async void ChooseArtwork(CoverArtImage choice)
    {
        // Clicking the choice already selected does nothing and does not start a second fetch.
        if (choice.Id == _selectedArtworkChoice)
        {
            return;
        }

        _selectedArtworkChoice = choice.Id;
        _artworkPickedByUser = true;
        UpdateStripSelectionRing();
        UpdateStripSelectedLabel();

        // The thumbnail is already on hand, so show it at once until the full-size image
        // lands below.
        if (_artworkThumbnails.TryGetValue(choice.Id, out var thumbnail))
        {
            // The preview bytes change, but AlbumArtwork is left alone until the large image
            // arrives. The thumbnail is never what gets saved.
            _previewArtwork = thumbnail;
            UpdateArtworkPreview();
        }

        _isLoadingChosenArtwork = true;
        UpdateSaveButtonState();

        // Cancelling the previous token tells the earlier large-image fetch to stop. That fetch
        // lands in the OperationCanceledException branch and leaves the preview to this call.
        _artworkChoiceCts?.Cancel();
        var cts = _artworkChoiceCts = new CancellationTokenSource();
        try
        {
            var data = await App.GetService<MusicBrainzService>()
                .FetchImageDataAsync(choice.LargeUrl, cts.Token);
            // This reads the live selection after the await, not the captured one.
            if (_selectedArtworkChoice != choice.Id)
            {
                return; // The user chose another image while this one was loading.
            }
            _previewArtwork = data;
            _tagService.UseReleaseCover(data);
            UpdateArtworkPreview();
        }
        catch (OperationCanceledException)
        {
            // A newer choice cancelled this one; it owns the preview and the flag now.
        }
        catch (Exception ex)
        {
            _tagService.Log?.Invoke($"⚠️ Could not fetch cover artwork: {ex.Message}");
        }
        finally
        {
            // Only the choice that is still current may clear the loading flag. A cancelled or
            // outdated fetch finishing late must not re-enable Save while a newer image is still
            // loading.
            if (_selectedArtworkChoice == choice.Id)
            {
                _isLoadingChosenArtwork = false;
                UpdateSaveButtonState();
            }
        }
    }

    private async void RetryArtwork_Click(object sender, RoutedEventArgs e)
    {
        // The id is captured now, because the awaits below may run after another release has been
        // selected.
        var releaseId = _selectedReleaseId;
        if (releaseId is null)
        {
            return;
        }
        ResetArtworkChoices();
        _artworkFetchFailed = false;
        _previewArtwork = null;
        UpdateArtworkPreview();

        var source = SelectedResultSource;
        if (source == TagSource.AppleMusic)
        {
            await LoadAppleAlbumAsync(releaseId, PreferredTrackCount);
            return;
        }
        if (source == TagSource.Discogs)
        {
            await LoadDiscogsReleaseAsync(releaseId);
            return;
        }

        // Both fetches start together. Only the outcome for a release still selected is painted.
        var choicesTask = LoadArtworkChoicesAsync(releaseId);
        byte[]? artwork = null;
        try
        {
            artwork = await _tagService.FetchArtworkAsync(releaseId);
        }
        catch
        {
            // A retry has nothing further to surface; the artwork stays absent.
        }
        await choicesTask;

        // The user may have clicked Retry on a second release while this one was in flight.
        if (_selectedReleaseId == releaseId)
        {
            _previewArtwork = artwork;
            _artworkFetchFailed = artwork is null;
            UpdateArtworkPreview();
            UpdateSaveButtonState();
        }
    }

    /// <summary>Which service the currently selected release came from, or <see langword="null"/>
    /// before a selection exists. The artwork strip and the full-size caption name the image
    /// host from this.</summary>
    private TagSource? SelectedResultSource =>
        _tagService.SearchResults.FirstOrDefault(r => r.Id == _selectedReleaseId)?.Source;

    private async void ArtworkPreview_Click(object sender, RoutedEventArgs e)
    {
        // With no preview bytes there is nothing to enlarge, so the click does nothing.
        if (_previewArtwork == null)
        {
            return;
        }

        _fullSizeArtworkData = _previewArtwork;
        var bitmap = await CreateBitmapAsync(_fullSizeArtworkData);
        if (bitmap is null)
        {
            return;
        }
        FullSizeImage.Source = bitmap;
        var chosen = _artworkChoices.FirstOrDefault(c => c.Id == _selectedArtworkChoice);
        var label = chosen?.Label;
        var host = SelectedResultSource?.ArtworkHostName();
        // PixelWidth is zero when the decoder reports no size, and the dimensions are then left
        // out of the caption.
        var dimensions = bitmap.PixelWidth > 0 ? $"{bitmap.PixelWidth} × {bitmap.PixelHeight}" : null;
        // Empty parts are skipped, so a caption can read "Front · 1200 × 1200 · host" or just
        // "1200 × 1200".
        FullSizeCaption.Text = string.Join(" · ",
            new[] { label, dimensions, host }.Where(s => !string.IsNullOrEmpty(s)));
        FullSizeOverlay.Visibility = Visibility.Visible;

        // Each opening of the viewer takes a new session number. The request below only writes to
        // the overlay while its number is still current, so an older, slower fetch cannot replace
        // the newer image.
        var session = ++_fullSizeSession;
        var originalUrl = chosen?.OriginalUrl;
        if (string.IsNullOrEmpty(originalUrl))
        {
            return;
        }

        // The preview shows at once; the source-resolution file replaces it when it lands.
        FullSizeOriginalRing.IsActive = true;
        FullSizeOriginalRing.Visibility = Visibility.Visible;
        try
        {
            var original = await App.GetService<MusicBrainzService>()
                .FetchImageDataAsync(originalUrl);
            // Checking that the overlay is still showing isn't enough on its own: closing
            // Done and reopening the preview within a couple of seconds would otherwise let
            // this older request win the race and overwrite the newer image.
            if (session != _fullSizeSession
                || FullSizeOverlay.Visibility != Visibility.Visible)
            {
                return;
            }
            if (await CreateBitmapAsync(original) is { } full)
            {
                FullSizeImage.Source = full;
                // The saved bytes follow the image on screen, so "Save Image..." writes the
                // original once it has replaced the preview.
                _fullSizeArtworkData = original;
                var dims = full.PixelWidth > 0 ? $"{full.PixelWidth} × {full.PixelHeight}" : null;
                FullSizeCaption.Text = string.Join(" · ",
                    new[] { label, dims, host }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }
        catch
        {
            // The image already on screen is still a correct picture of the release;
            // a failed source-file fetch is not worth interrupting anything over.
        }
        finally
        {
            // Only the request that's still current gets to reset the shared indicator; an
            // older request finishing after a newer one has started must not hide it.
            if (session == _fullSizeSession)
            {
                FullSizeOriginalRing.IsActive = false;
                FullSizeOriginalRing.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void FullSizeDone_Click(object sender, RoutedEventArgs e)
    {
        // Bumping the session here strands any original-resolution fetch still in flight. When
        // that fetch finishes, its session check fails, and it neither paints the closed overlay
        // nor touches the ring.
        _fullSizeSession++;
        FullSizeOriginalRing.IsActive = false;
        FullSizeOriginalRing.Visibility = Visibility.Collapsed;
        FullSizeOverlay.Visibility = Visibility.Collapsed;
        // Clearing the data makes Save a no-op if it is somehow invoked after the overlay has
        // closed.
        _fullSizeArtworkData = null;
    }

    private async void FullSizeSave_Click(object sender, RoutedEventArgs e)
    {
        if (_fullSizeArtworkData is null)
        {
            return;
        }

        var picker = new FileSavePicker { SuggestedFileName = "artwork" };
        picker.FileTypeChoices.Add("JPEG image", new List<string> { ".jpg" });
        picker.FileTypeChoices.Add("PNG image", new List<string> { ".png" });
        // A desktop app has to give the picker its window handle before the picker can show.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.Current.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file is not null)
        {
            // The bytes are written unchanged, whichever file type was chosen in the picker.
            await Windows.Storage.FileIO.WriteBytesAsync(file, _fullSizeArtworkData);
        }
    }

    private static async Task<BitmapImage?> CreateBitmapAsync(byte[] data)
    {
        try
        {
            var bmp = new BitmapImage();
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            // The stream is rewound after writing, because SetSourceAsync reads from the current
            // position.
            stream.Seek(0);
            await bmp.SetSourceAsync(stream);
            return bmp;
        }
        // A failed decode just means no artwork is shown; the callers all treat a null
        // return as exactly that.
        catch { return null; }
    }

    private static async Task SetImageSourceAsync(
        Microsoft.UI.Xaml.Controls.Image image,
        byte[] data)
    {
        if (await CreateBitmapAsync(data) is { } bmp)
        {
            image.Source = bmp;
        }
    }

    // ── Source file picker ──

    private void SetupSourcePicker()
    {
        // The picker shows only with two or more files. A single file shows as plain text, and
        // with no files neither line shows.
        var files = _viewModel.Files;
        ApplySourcePanel.Visibility = files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplySourceSingleText.Visibility = files.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplySourceSingleText.Text = files.Count == 1 ? $"Apply to source: {files[0].Name}" : "";

        // The handler is detached while the items are rebuilt. Clearing and reselecting would
        // otherwise commit edits and re-prefill the form for a change the user never made.
        SourceComboBox.SelectionChanged -= SourceComboBox_SelectionChanged;
        SourceComboBox.Items.Clear();
        foreach (var file in files)
        {
            SourceComboBox.Items.Add(new ComboBoxItem
            {
                Content = $"{file.Name} ({file.FileExtension})",
                Tag = file.Id,
                FontSize = 11
            });
        }

        var targetId = _viewModel.SaveTagsTargetFileId;
        // If the stored target id matches no loaded file, the last file is chosen. This is the
        // same fallback that TargetFile uses.
        SourceComboBox.SelectedItem = SourceComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is Guid g && g == targetId)
            ?? SourceComboBox.Items.OfType<ComboBoxItem>().LastOrDefault();
        // The handler is reattached only after the selection is set, so the initial selection
        // raises no change.
        SourceComboBox.SelectionChanged += SourceComboBox_SelectionChanged;
    }

    private void SourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Pending track edits are committed before the target changes, because they belong to the
        // disc id of the old target.
        CommitTrackEdits();
        if (SourceComboBox.SelectedItem is ComboBoxItem { Tag: Guid id })
        {
            _viewModel.SaveTagsTargetFileId = id;
            UseTargetArtworkAsSourceArtwork();
            _tagFormGroupIndex = 0;
            // The order matters. ReloadTagFormGroups loads the new file's groups first, so that
            // PrefillAlbumForm reads groupContext through SelectedKeySet from them.
            ReloadTagFormGroups();    // target source changed; show ITS chapter rows in the Album Tags form
            PrefillAlbumForm();       // ... and seed the form from ITS files
            UpdateArtworkPreview();   // ... and its artwork
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SaveTagsConfirmation))
        {
            // The update is posted to the dialog's dispatcher queue so that it runs on the UI
            // thread, whichever thread raised the change.
            DispatcherQueue.TryEnqueue(UpdateApplyConfirmationText);
        }
    }

    private void UpdateApplyConfirmationText()
    {
        var text = _viewModel.SaveTagsConfirmation;
        ApplyConfirmationText.Text = text ?? string.Empty;
        ApplyConfirmationText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void ApplyToSourceButton_Click(object sender, RoutedEventArgs e)
    {
        var result = _viewModel.SaveTagsToSource(BuildFormAlbum(), SelectedKeySet, AlbumScopeNote);
        // Any result other than NeedsConfirmation, or a missing pending mismatch, falls through to
        // the synchronous path below.
        if (result == MainViewModel.SaveTagsToSourceResult.NeedsConfirmation &&
            _viewModel.PendingMismatch is { } mismatch)
        {
            // The album's track count differs from the group's chapter count, so ask before
            // applying titles in order.
            var (_, albumCount, chapterSet) = mismatch;
            // Hiding first frees the XamlRoot so that the mismatch prompt can be shown.
            Hide();
            var xamlRoot = App.Current.MainWindow?.Content?.XamlRoot;
            if (xamlRoot is null)
            {
                // With no window content to host the prompt, the pending apply is cancelled rather
                // than left waiting for an answer that cannot come.
                _viewModel.CancelPendingMismatch();
                return;
            }
            var dialog = new ContentDialog
            {
                Title = "Track Count Mismatch",
                Content = $"The album has {albumCount} tracks but {chapterSet.Label} has {chapterSet.Keys.Count} chapters. " +
                          $"Titles will be applied in order to the first {Math.Min(albumCount, chapterSet.Keys.Count)}.",
                PrimaryButtonText = "Apply",
                CloseButtonText = "Cancel",
                XamlRoot = xamlRoot
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                _viewModel.SaveTagsConfirmed();
            }
            else
            {
                _viewModel.CancelPendingMismatch();
            }
            // The flag survives into the new instance's constructor. The reopened dialog then
            // keeps the confirmation line that SaveTagsConfirmed or the save just set, instead of
            // clearing it.
            _preserveConfirmationOnce = true;
            // The mismatch prompt needed this dialog hidden, because WinUI shows only one
            // ContentDialog at a time. A fresh instance brings the dialog back; its state is
            // restored from the tag service in RestorePreviousState.
            var reopened = new TagSearchDialog { XamlRoot = xamlRoot };
            await reopened.ShowAsync();
        }
        // Synchronous path: SaveTagsToSource() already set SaveTagsConfirmation by the
        // time it returned, and ViewModel_PropertyChanged updates the line from there.
    }

    private void RestorePreviousState()
    {
        // The last search terms and results live on the tag service, so a reopened dialog shows
        // the same list.
        ArtistTextBox.Text = _tagService.LastSearchArtist;
        AlbumTextBox.Text = _tagService.LastSearchAlbum;

        if (_tagService.SearchResults.Count > 0)
        {
            ResultsListView.ItemsSource = _tagService.SearchResults;

            // Restore selection if there was one
            if (!string.IsNullOrEmpty(_tagService.LastSelectedReleaseId))
            {
                var selected = _tagService.SearchResults.FirstOrDefault(r => r.Id == _tagService.LastSelectedReleaseId);
                // A remembered id that is no longer in the results restores nothing, and the
                // preview stays on the source's own artwork.
                if (selected != null)
                {
                    ResultsListView.SelectedItem = selected;
                    _selectedReleaseId = _tagService.LastSelectedReleaseId;
                }
            }
        }

        // An empty artwork array is treated the same as no artwork.
        if (_tagService.AlbumArtwork != null && _tagService.AlbumArtwork.Length > 0)
        {
            _previewArtwork = _tagService.AlbumArtwork;
        }

        UpdateArtworkPreview();
        UpdateSelectedAlbumInfo();
        UpdateSaveButtonState();
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The button needs both artist and album text. Whitespace alone does not count.
        SearchButton.IsEnabled = !string.IsNullOrWhiteSpace(ArtistTextBox.Text) &&
                                  !string.IsNullOrWhiteSpace(AlbumTextBox.Text);
        SearchButton.Opacity = SearchButton.IsEnabled ? 1.0 : 0.6;
    }

    private void TextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter only searches when the button would also be clickable.
        if (e.Key == Windows.System.VirtualKey.Enter && SearchButton.IsEnabled)
        {
            SearchButton_Click(sender, e);
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        var artist = ArtistTextBox.Text.Trim();
        var album = AlbumTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(artist) || string.IsNullOrWhiteSpace(album))
        {
            return;
        }

        _tagService.LastSearchArtist = artist;
        _tagService.LastSearchAlbum = album;
        // A new search forgets the remembered selection. Otherwise a reopened dialog would
        // reselect a release that is no longer in the results.
        _tagService.LastSelectedReleaseId = null;
        ErrorText.Visibility = Visibility.Collapsed;
        _selectedReleaseId = null;
        _previewArtwork = null;
        _artworkFetchFailed = false;
        ResultsListView.ItemsSource = null;
        ResetArtworkChoices();
        UpdateArtworkPreview();
        UpdateSelectedAlbumInfo();
        UpdateSaveButtonState();

        SearchButton.IsEnabled = false;
        SearchButton.Opacity = 0.6;
        // The scan button stays disabled for the whole search, so a barcode search cannot overlap
        // a typed one.
        UpdateScanButtonState(searching: true);
        SearchingPanel.Visibility = Visibility.Visible;
        NoResultsText.Visibility = Visibility.Collapsed;

        try
        {
            if (SettingsManager.Instance.TagMetadataSource == "discogs")
            {
                var results = await App.GetService<DiscogsService>().SearchReleasesAsync(artist, album);
                _tagService.SearchResults = results;
            }
            else if (SettingsManager.Instance.TagMetadataSource == "apple")
            {
                var results = await App.GetService<AppleMusicService>().SearchAlbumsAsync(artist, album);
                _tagService.SearchResults = results;
            }
            else
            {
                await _tagService.SearchAlbumAsync(artist, album);
            }

            if (_tagService.SearchResults.Count > 0)
            {
                ResultsListView.ItemsSource = _tagService.SearchResults;
                SearchingPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                SearchingPanel.Visibility = Visibility.Collapsed;
                NoResultsText.Visibility = Visibility.Visible;
                ErrorText.Text = "No results found. Try different search terms.";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (MusicBrainzBusyException ex)
        {
            // The service's own message already says what went wrong, so it is shown as is.
            SearchingPanel.Visibility = Visibility.Collapsed;
            NoResultsText.Visibility = Visibility.Visible;
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            SearchingPanel.Visibility = Visibility.Collapsed;
            NoResultsText.Visibility = Visibility.Visible;
            ErrorText.Text = $"Search failed: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // A typed search only gets this far with both fields filled, so the button is
            // re-enabled without rechecking them.
            SearchButton.IsEnabled = true;
            SearchButton.Opacity = 1.0;
            UpdateScanButtonState(searching: false);
        }
    }

    // ── Barcode scan ──

    /// <summary>
    /// Disabled while a search runs and while Apple Music is the chosen source, since that
    /// service cannot be searched by barcode.
    /// </summary>
    private void UpdateScanButtonState(bool searching = false)
    {
        bool apple = SettingsManager.Instance.TagMetadataSource == "apple";
        // Apple always disables scanning, whether or not a search is running.
        ScanBarcodeButton.IsEnabled = !apple && !searching;
        ToolTipService.SetToolTip(ScanBarcodeWrapper, apple
            ? "Apple Music cannot be searched by barcode. Choose MusicBrainz or Discogs."
            : "Read the barcode on the case with a webcam or your phone's camera");
    }

    /// <summary>
    /// Shows the last scanned barcode as a chip beside the search fields.
    /// </summary>
    private void UpdateBarcodeChip()
    {
        var barcode = _tagService.LastScannedBarcode;
        // A null or empty barcode hides the chip.
        BarcodeChip.Visibility =
            string.IsNullOrEmpty(barcode) ? Visibility.Collapsed : Visibility.Visible;
        BarcodeChipText.Text = barcode ?? "";
    }

    private void BarcodeChipClear_Click(object sender, RoutedEventArgs e)
    {
        _tagService.LastScannedBarcode = null;
        UpdateBarcodeChip();
    }

    private void ScanBarcodeButton_Click(object sender, RoutedEventArgs e)
    {
        // This guard allows one scanner at a time. A second click while scanning is ignored.
        if (_scanner is not null)
        {
            return; // The button is disabled while scanning, but guard against a stale enable.
        }

        ScanFailureText.Text = "";
        ScanFailureText.Visibility = Visibility.Collapsed;
        ScanWaitingPanel.Visibility = Visibility.Visible;
        BarcodeScanOverlay.Visibility = Visibility.Visible;

        // The scanner is built on this dialog's DispatcherQueue. Its events are hooked before
        // Start so that the first enumeration is not missed.
        var scanner = new BarcodeScanService(DispatcherQueue);
        _scanner = scanner;
        // A new session always builds the camera list from empty, so a leftover list from a
        // prior session must not make Scanner_CamerasChanged's first pass short-circuit.
        _renderedCameraIds = new List<string>();
        scanner.CamerasChanged += Scanner_CamerasChanged;
        scanner.PreviewFrame += Scanner_PreviewFrame;
        scanner.PreviewClosing += Scanner_PreviewClosing;
        scanner.CodeRead += Scanner_CodeRead;
        scanner.Failed += Scanner_Failed;
        scanner.Start();
        Scanner_CamerasChanged(); // Enumeration is async; surface the waiting panel right away.
    }

    private void ScanCancel_Click(object sender, RoutedEventArgs e) => CloseScanOverlay();

    /// <summary>
    /// Hides the scan overlay and releases the camera.
    /// </summary>
    private void CloseScanOverlay()
    {
        // The overlay is hidden before the scanner is torn down. A frame that is still queued then
        // sees it collapsed and is dropped.
        BarcodeScanOverlay.Visibility = Visibility.Collapsed;
        ScanPreview.Source = null;
        // This is safe to call when no scan is running, such as on a plain Close. In that case
        // only the overlay state is reset.
        if (_scanner is not null)
        {
            _scanner.CamerasChanged -= Scanner_CamerasChanged;
            _scanner.PreviewFrame -= Scanner_PreviewFrame;
            _scanner.PreviewClosing -= Scanner_PreviewClosing;
            _scanner.CodeRead -= Scanner_CodeRead;
            _scanner.Failed -= Scanner_Failed;
            _scanner.Dispose();
            _scanner = null;
        }
    }

    private void Scanner_CamerasChanged()
    {
        if (_scanner is null)
        {
            return;
        }

        // Rebuilt only when the set of cameras actually changes; otherwise it just
        // reselects the service's current camera by id.
        var ids = _scanner.Cameras.Select(c => c.Id).ToList();
        // The lists are compared in order, so the same cameras enumerated in a different order
        // also trigger a rebuild.
        if (!ids.SequenceEqual(_renderedCameraIds))
        {
            // The handler is detached during the rebuild so that restoring the current camera does
            // not call SelectAsync again.
            ScanCameraCombo.SelectionChanged -= ScanCameraCombo_SelectionChanged;
            ScanCameraCombo.Items.Clear();
            foreach (var camera in _scanner.Cameras)
            {
                var item = new ComboBoxItem { Content = camera.Name, Tag = camera.Id, FontSize = 12 };
                ScanCameraCombo.Items.Add(item);
                if (camera.Id == _scanner.SelectedId)
                {
                    ScanCameraCombo.SelectedItem = item;
                }
            }
            // With no cameras listed, the combo is disabled and not left empty but clickable.
            ScanCameraCombo.IsEnabled = ScanCameraCombo.Items.Count > 0;
            ScanCameraCombo.SelectionChanged += ScanCameraCombo_SelectionChanged;
            _renderedCameraIds = ids;
        }
        else if ((ScanCameraCombo.SelectedItem as ComboBoxItem)?.Tag as string != _scanner.SelectedId)
        {
            // When the list is unchanged, only the highlighted item is realigned with the
            // service's own selection, again without raising SelectionChanged.
            ScanCameraCombo.SelectionChanged -= ScanCameraCombo_SelectionChanged;
            ScanCameraCombo.SelectedItem = ScanCameraCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag as string == _scanner.SelectedId);
            ScanCameraCombo.SelectionChanged += ScanCameraCombo_SelectionChanged;
        }

        // The waiting panel only says "waiting" when there is actually nothing to show yet.
        ScanWaitingPanel.Visibility = _scanner.Cameras.Count == 0
            && ScanFailureText.Visibility == Visibility.Collapsed
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScanCameraCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_scanner is null || ScanCameraCombo.SelectedItem is not ComboBoxItem { Tag: string id })
        {
            return; // Also fires (with a null Tag) whenever the combo is cleared and rebuilt.
        }
        ScanFailureText.Visibility = Visibility.Collapsed;
        // The camera switch is posted to the dispatcher queue, so it runs after this selection
        // event has finished rather than inside it. The scanner is checked again because Cancel
        // may close it first.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_scanner is not null)
            {
                _scanner.SelectAsync(id);
            }
        });
    }

    private async void Scanner_PreviewFrame(SoftwareBitmap frame)
    {
        // The frame is disposed on every path, including the early return below.
        using (frame)
        {
            // Frames can still arrive after Cancel has hidden the overlay. Those frames are
            // dropped rather than painted onto a closed preview.
            if (_scanner is null || BarcodeScanOverlay.Visibility == Visibility.Collapsed)
            {
                return;
            }
            // A frame arriving means the camera works, so neither the waiting panel nor an
            // earlier failure applies any more.
            ScanWaitingPanel.Visibility = Visibility.Collapsed;
            ScanFailureText.Visibility = Visibility.Collapsed;
            // SoftwareBitmapSource wants premultiplied BGRA, so other frames are converted
            // into a copy this method owns and disposes.
            using var display = frame.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
                ? null
                : SoftwareBitmap.Convert(frame, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var source = new SoftwareBitmapSource();
            // When the frame is already premultiplied, it is passed as is and no copy is made.
            await source.SetBitmapAsync(display ?? frame);
            ScanPreview.Source = source;
        }
    }

    private void Scanner_PreviewClosing()
    {
        ScanPreview.Source = null;
        // An error message on screen is kept in place of the waiting panel while the camera
        // changes.
        if (ScanFailureText.Visibility == Visibility.Collapsed)
        {
            ScanWaitingPanel.Visibility = Visibility.Visible; // Waiting for the next camera's frames
        }
    }

    private void Scanner_Failed(string message)
    {
        ScanFailureText.Text = message;
        ScanFailureText.Visibility = Visibility.Visible;
        // The failure text and the waiting panel are never both visible.
        ScanWaitingPanel.Visibility = Visibility.Collapsed; // The message carries the reason now
    }

    private void Scanner_CodeRead(string digits)
    {
        // The overlay is closed, and the scanner disposed, before the search starts. A second read
        // during the search then has nowhere to arrive.
        CloseScanOverlay();
        _tagService.LastScannedBarcode = digits;
        UpdateBarcodeChip();
        _ = SearchByBarcodeAsync(digits);
    }

    /// <summary>
    /// Searches the chosen service by a scanned barcode, lists the releases found and
    /// selects the first one.
    /// </summary>
    private async Task SearchByBarcodeAsync(string barcode)
    {
        // A barcode names one specific release, so there is nothing to restore.
        _tagService.LastSelectedReleaseId = null;
        // The same reset as a typed search. Stale results and artwork are cleared before the
        // barcode lookup begins.
        ErrorText.Visibility = Visibility.Collapsed;
        _selectedReleaseId = null;
        _previewArtwork = null;
        _artworkFetchFailed = false;
        ResultsListView.ItemsSource = null;
        ResetArtworkChoices();
        UpdateArtworkPreview();
        UpdateSelectedAlbumInfo();
        UpdateSaveButtonState();

        SearchButton.IsEnabled = false;
        SearchButton.Opacity = 0.6;
        UpdateScanButtonState(searching: true);
        SearchingPanel.Visibility = Visibility.Visible;
        NoResultsText.Visibility = Visibility.Collapsed;

        try
        {
            // Every source other than Discogs goes through the tag service's barcode search. The
            // scan button is disabled for Apple, so in practice this means MusicBrainz.
            if (SettingsManager.Instance.TagMetadataSource == "discogs")
            {
                // Discogs takes the digits exactly as scanned.
                var results = await App.GetService<DiscogsService>().SearchByBarcodeAsync(barcode);
                _tagService.SearchResults = results;
            }
            else
            {
                await _tagService.SearchAlbumByBarcodeAsync(barcode);
            }
            var releases = _tagService.SearchResults;
            // The log records the count even when it is zero, so an empty barcode lookup still
            // leaves a trace.
            _viewModel.AppendLog($"Barcode {barcode}: {releases.Count} release(s)\n");
            if (releases.Count > 0)
            {
                ResultsListView.ItemsSource = releases;
                SearchingPanel.Visibility = Visibility.Collapsed;
                // Selecting the first release raises ResultsListView_SelectionChanged. That
                // handler loads its details and artwork as if the user had clicked it.
                ResultsListView.SelectedItem = releases[0];
            }
            else
            {
                SearchingPanel.Visibility = Visibility.Collapsed;
                NoResultsText.Visibility = Visibility.Visible;
                ErrorText.Text = "No results found";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (MusicBrainzBusyException ex)
        {
            SearchingPanel.Visibility = Visibility.Collapsed;
            NoResultsText.Visibility = Visibility.Visible;
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            _viewModel.AppendLog($"Barcode search failed: {ex.Message}\n");
        }
        catch (Exception ex)
        {
            SearchingPanel.Visibility = Visibility.Collapsed;
            NoResultsText.Visibility = Visibility.Visible;
            ErrorText.Text = $"Search failed: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
            _viewModel.AppendLog($"Barcode search failed: {ex.Message}\n");
        }
        finally
        {
            // The Search button is re-enabled only if both text fields still hold text, since a
            // barcode search can run with them empty.
            SearchButton.IsEnabled = !string.IsNullOrWhiteSpace(ArtistTextBox.Text) &&
                                      !string.IsNullOrWhiteSpace(AlbumTextBox.Text);
            SearchButton.Opacity = SearchButton.IsEnabled ? 1.0 : 0.6;
            UpdateScanButtonState(searching: false);
        }
    }

    private async void ResultsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the list is cleared or given a new ItemsSource. Those changes
        // are ignored here.
        if (ResultsListView.SelectedItem is not AlbumMetadata album)
        {
            return;
        }

        _selectedReleaseId = album.Id;
        // The id is kept on the tag service so that a reopened dialog can restore this selection.
        _tagService.LastSelectedReleaseId = album.Id; // Save the selected release ID
        _previewArtwork = null;
        _artworkFetchFailed = false;
        // The artwork index is only fetched from MusicBrainz; the other services bring
        // their images with the release.
        ResetArtworkChoices();
        UpdateArtworkPreview();

        var source = album.Source;
        if (source == TagSource.AppleMusic)
        {
            await LoadAppleAlbumAsync(album.Id, PreferredTrackCount);
            return;
        }
        if (source == TagSource.Discogs)
        {
            await LoadDiscogsReleaseAsync(album.Id);
            return;
        }

        try
        {
            // Both started now and awaited below, so the artwork loads alongside the
            // album details.
            var choicesTask = LoadArtworkChoicesAsync(album.Id);

            var artworkTask = _tagService.FetchArtworkAsync(album.Id);

            // The chapter count of the selected group is passed along, so the lookup can prefer a
            // tracklist of the same length.
            await _tagService.FetchAlbumDetailsAsync(album.Id, PreferredTrackCount);

            // The user may have picked another result while those calls were in flight, and
            // painting this release's details or artwork under a different title would be
            // worse than showing nothing until the new selection's own request lands.
            if (_selectedReleaseId == album.Id)
            {
                UpdateSelectedAlbumInfo();
                UpdateSaveButtonState();
                ReloadTagFormTracks();
            }

            byte[]? artwork = null;
            try
            {
                artwork = await artworkTask;
            }
            catch
            {
                // Treated the same as a null return below, which puts back the source's own artwork.
                if (_selectedReleaseId == album.Id)
                {
                    _tagService.UseReleaseCover(null);
                }
            }

            // This is checked again after the artwork await, because the selection can change
            // between the details landing and the artwork landing.
            if (_selectedReleaseId == album.Id)
            {
                // Once the user has picked a strip image, the front cover fetched for the release
                // is discarded. The picked image, if it has loaded, is written back as the artwork
                // to save.
                if (_artworkPickedByUser)
                {
                    // The user chose a different image while this release was still loading;
                    // writing its front cover over that choice would reset the preview. A thumbnail
                    // on show is never written back: its large image sets the artwork when it lands.
                    if (_previewArtwork != null && !_artworkThumbnails.ContainsValue(_previewArtwork))
                    {
                        _tagService.UseReleaseCover(_previewArtwork);
                    }
                }
                else
                {
                    _previewArtwork = artwork;
                    _artworkFetchFailed = artwork is null;
                    UpdateArtworkPreview();
                }
            }

            // The choices task is awaited last. Its own failures are caught inside it, and it
            // already ignores a release that is no longer selected.
            await choicesTask;
        }
        catch (Exception ex)
        {
            // A failure in the details fetch marks the artwork as failed, but only for the release
            // still on screen.
            if (_selectedReleaseId == album.Id)
            {
                _artworkFetchFailed = true;
                _artworkFailureDetail = ex.Message;
                UpdateArtworkPreview();
            }
        }
    }

    /// <summary>
    /// Resolves which artwork to show and renders it. Before any result is picked, shows the
    /// target source's own stored artwork (<see cref="ChapterMetadataManager.GetArtwork"/>)
    /// if it has any; otherwise the dialog's fetched preview, a failure notice, or the
    /// loading state.
    /// </summary>
    private async void UpdateArtworkPreview()
    {
        ArtworkPreviewButton.Visibility = Visibility.Collapsed;
        LoadingArtworkPanel.Visibility = Visibility.Collapsed;
        NoArtworkPanel.Visibility = Visibility.Collapsed;
        SelectResultPanel.Visibility = Visibility.Collapsed;
        DiscArtworkPanel.Visibility = Visibility.Collapsed;

        // Until a result is picked, the preview shows the target file's stored artwork, so opening
        // the dialog shows what that source already carries.
        if (_selectedReleaseId == null)
        {
            // A disc's own per-source artwork is shown even before any result is picked.
            var discArtwork = TargetFile is { } f
                ? ChapterMetadataManager.Shared.GetArtwork(f) : null;
            if (discArtwork?.Length > 0)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                    await stream.WriteAsync(discArtwork.AsBuffer());
                    stream.Seek(0);
                    await bitmap.SetSourceAsync(stream);
                    DiscArtworkImage.Source = bitmap;
                    DiscArtworkPanel.Visibility = Visibility.Visible;
                }
                catch
                {
                    // Stored bytes that will not decode fall back to the placeholder rather than
                    // an error.
                    SelectResultPanel.Visibility = Visibility.Visible;
                }
            }
            else
            {
                SelectResultPanel.Visibility = Visibility.Visible;
            }
        }
        else if (_previewArtwork != null && _previewArtwork.Length > 0)
        {
            // A non-empty preview that fails to decode shows "No artwork" without a failure
            // detail.
            if (await CreateBitmapAsync(_previewArtwork) is { } bitmap)
            {
                PreviewArtworkImage.Source = bitmap;
                ArtworkPreviewButton.Visibility = Visibility.Visible;
            }
            else
            {
                NoArtworkPanel.Visibility = Visibility.Visible;
            }
        }
        else if (_artworkFetchFailed)
        {
            NoArtworkPanel.Visibility = Visibility.Visible;
            ArtworkFailureDetailText.Text = _artworkFailureDetail ?? string.Empty;
            ArtworkFailureDetailText.Visibility =
                string.IsNullOrEmpty(_artworkFailureDetail) ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            LoadingArtworkPanel.Visibility = Visibility.Visible;
        }

        // Loading the full-size image the user picked (see ChooseArtwork()) needs its own
        // indicator, since that fetch can take seconds while the thumbnail is already on screen.
        ChosenArtworkRing.IsActive = _isLoadingChosenArtwork;
        // The ring is recomputed on every repaint because it shares the preview grid and is
        // otherwise set only in UpdateSaveButtonState.
        ChosenArtworkRing.Visibility = _isLoadingChosenArtwork ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The artwork held (what Save Tags and Apply to Source write), unless a release's cover
    /// is in use, and the one a release without a cover puts back, are those of the source this
    /// dialog tags, not of the source added last.</summary>
    private void UseTargetArtworkAsSourceArtwork() =>
        _tagService.UseSourceArtwork(TargetFile is { } file ? ChapterMetadataManager.Shared.GetArtwork(file) : null);

    /// <summary>The file the source picker targets, falling back to the most recent file
    /// when nothing has been picked yet.</summary>
    private MediaFile? TargetFile =>
        _viewModel.Files.FirstOrDefault(f => f.Id == _viewModel.SaveTagsTargetFileId)
        ?? _viewModel.Files.LastOrDefault();

    /// <summary>The key set of the group the Album Tags form is showing; null when the
    /// target file has no groups.</summary>
    private ChapterKeySet? SelectedKeySet
    {
        get
        {
            // A normal disc has no groups, and the key set is then null.
            if (_tagFormGroups.Count == 0)
            {
                return null;
            }
            // The index is clamped on every read, so a stale index from a previous file with more
            // groups still picks a valid group. For example, index 3 against 2 groups reads group
            // 1.
            int index = Math.Clamp(_tagFormGroupIndex, 0, _tagFormGroups.Count - 1);
            return _tagFormGroups[index].KeySet;
        }
    }

    /// <summary>The chapter count of the selected group, passed on so a release lookup can
    /// prefer a matching tracklist.</summary>
    private int? PreferredTrackCount => SelectedKeySet?.Keys.Count;

    /// <summary>Populates the group picker, then rebuilds this disc's editable track
    /// titles (<see cref="ReloadTagFormTracks"/>).</summary>
    private void ReloadTagFormGroups()
    {
        var file = TargetFile;
        // A missing target file counts as having no groups. The form then falls back to the
        // release tracklist view.
        _tagFormGroups = file is not null
            ? ChapterMetadataManager.Shared.ChapterGroups(file) : new List<ChapterMetadataManager.ChapterGroup>();

        GroupComboBox.SelectionChanged -= GroupComboBox_SelectionChanged;
        GroupComboBox.Items.Clear();
        foreach (var group in _tagFormGroups)
        {
            GroupComboBox.Items.Add(group.KeySet.Label);
        }
        // The group picker only appears when there is a choice to make, meaning two or more
        // groups.
        GroupComboBox.Visibility = _tagFormGroups.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (_tagFormGroups.Count > 0)
        {
            // The index is clamped before it is written back to the combo, because a new target
            // file may have fewer groups.
            _tagFormGroupIndex = Math.Clamp(_tagFormGroupIndex, 0, _tagFormGroups.Count - 1);
            GroupComboBox.SelectedIndex = _tagFormGroupIndex;
        }
        GroupComboBox.SelectionChanged += GroupComboBox_SelectionChanged;

        ReloadTagFormTracks();
    }

    /// <summary>Builds this disc's editable track titles for the selected group, each field
    /// showing the selected release's track title where one is present, else the chapter's
    /// own display name.</summary>
    private void ReloadTagFormTracks()
    {
        TrackEditPanel.Children.Clear();
        // The baseline and disc id are reset before any early return. A later commit then never
        // writes edits from a previous group or file.
        _trackBaseline = new();
        // A null disc id makes CommitTrackEdits a no-op until a group is loaded again.
        _trackDiscID = null;

        bool hasRows = _tagFormGroups.Count > 0;
        TrackEditColumn.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        if (!hasRows)
        {
            // The note only shows when a release has tracks but no source is loaded.
            LoadSourceNote.Visibility =
                _viewModel.Files.Count == 0 && _tagService.SelectedAlbum?.Tracks?.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            return;
        }

        TrackListScroller.Visibility = Visibility.Collapsed;
        NoReleaseNote.Visibility = Visibility.Collapsed;
        LoadSourceNote.Visibility = Visibility.Collapsed;

        int index = Math.Clamp(_tagFormGroupIndex, 0, _tagFormGroups.Count - 1);
        var group = _tagFormGroups[index];
        // Prefer the selected release's track titles when one is present.
        IReadOnlyList<string> displayTitles =
            ReleasePreviewTitles(group) ?? group.DisplayTitles;
        // The disc id is resolved once here. CommitTrackEdits writes to this id even if the target
        // changes before the commit runs.
        _trackDiscID = TargetFile is { } trackFile
            ? ChapterMetadataManager.Shared.ResolveDiscID(trackFile) : null;
        // One field is made per key only while a title exists for it. For example, 10 keys with 8
        // titles give 8 fields.
        for (int i = 0; i < group.KeySet.Keys.Count && i < displayTitles.Count; i++)
        {
            var key = group.KeySet.Keys[i];
            _trackBaseline[key] = displayTitles[i];
            var box = new TextBox
            {
                Text = displayTitles[i],
                PlaceholderText = "Track title",
                FontSize = 11,
                Tag = key
            };
            box.KeyDown += TrackField_KeyDown;
            TrackEditPanel.Children.Add(box);
        }
    }

    /// <summary>The group's display titles with the selected release's track titles, in
    /// position order, laid over them; null when no release with tracks is selected.</summary>
    private IReadOnlyList<string>? ReleasePreviewTitles(
        ChapterMetadataManager.ChapterGroup group)
    {
        var albumTracks = _tagService.SelectedAlbum?.Tracks;
        if (albumTracks is null || albumTracks.Count == 0)
        {
            return null;
        }
        // Release tracks are sorted by position before they are laid over the chapters. Chapter i
        // then takes track i whatever order the service returned.
        List<TrackMetadata> sorted =
            albumTracks.OrderBy(t => t.Position).ToList();
        var titles = group.DisplayTitles.ToList();
        // Only the overlapping part is replaced. For example, a 12-track release over 10 chapters
        // fills all 10, and a 6-track release fills the first 6 and keeps the chapter names for
        // the rest.
        for (int index = 0; index < Math.Min(sorted.Count, titles.Count); index++)
        {
            // A release track with no title keeps the chapter's own display name.
            titles[index] = sorted[index].Title ?? titles[index];
        }
        return titles;
    }

    private void TrackField_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            CommitTrackEdits();
        }
    }

    /// <summary>Stores every edited track title as a per-disc chapter title override.</summary>
    private void CommitTrackEdits()
    {
        if (_trackDiscID == null)
        {
            // With no resolved disc id there is nothing to key an override to, so edits are not
            // stored.
            return;
        }

        bool changed = false;
        foreach (var box in TrackEditPanel.Children.OfType<TextBox>())
        {
            if (box.Tag is string key
                && _trackBaseline.TryGetValue(key, out var baseline)
                && box.Text != baseline)
            {
                // The title is stored trimmed. The baseline below keeps the raw text, so an
                // unchanged field is not written again on the next commit.
                ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                    box.Text.Trim(), _trackDiscID, key, TargetFile?.FilePath, null);
                _trackBaseline[key] = box.Text;
                changed = true;
            }
        }

        // Indicators and chapter names are refreshed only when at least one title was actually
        // written.
        if (changed && TargetFile is { } file)
        {
            file.RefreshSavedTagIndicators();
            file.RefreshChapterDisplayNames();
        }
    }

    /// <summary>The selected group's label and context when the file has several groups;
    /// null otherwise.</summary>
    private (string Label, string Context)? AlbumScope
    {
        get
        {
            // A scope is only named when the file has two or more groups. A single group is the
            // whole disc, so there is nothing to qualify.
            if (_tagFormGroups.Count <= 1)
            {
                return null;
            }
            var keySet = SelectedKeySet;
            var context = keySet?.GroupContext;
            // A group without a context cannot hold its own album fields, so no caption or switch
            // is offered for it.
            if (context == null)
            {
                return null;
            }
            return (keySet!.Label, context);
        }
    }

    private void UpdateSaveTagsTooltip()
    {
        // The narrower wording applies only when this group keeps its own values and the file has
        // a named group scope.
        string tip = _tagFormGroupOwn && AlbumScope is { } scope
            ? "Write these tags and artwork to the audio files already in the output folder. These are "
                + scope.Label + "'s own values, so this run covers that group's folders only"
            : "Write these tags and artwork to the audio files already in the output folder";
        ToolTipService.SetToolTip(SaveTagsButton, tip);
    }

    private string AlbumScopeNote =>
        _tagFormGroupOwn && AlbumScope is { } scope
            ? ", album fields for " + scope.Label + " only"
            : "";

    /// <summary>Says which group the album fields belong to and offers to switch between
    /// the shared values and the group's own.</summary>
    private void RenderAlbumScopeCaption()
    {
        if (AlbumScope is not { } scope)
        {
            AlbumScopeCaption.Visibility = Visibility.Collapsed;
            return;
        }

        AlbumScopeCaption.Visibility = Visibility.Visible;
        AlbumScopeCaption.Inlines.Clear();
        AlbumScopeCaption.Inlines.Add(new Run { Text = "For " });
        AlbumScopeCaption.Inlines.Add(new Run { Text = scope.Label, FontWeight = FontWeights.SemiBold });
        AlbumScopeCaption.Inlines.Add(new Run
        {
            Text = _tagFormGroupOwn
                ? ". These values are its own. "
                : ". Other groups use these same values until you "
        });
        var link = new Hyperlink();
        link.Inlines.Add(new Run { Text = _tagFormGroupOwn ? "use the shared values" : "give this group its own" });
        link.Click += AlbumScopeLink_Click;
        AlbumScopeCaption.Inlines.Add(link);
        AlbumScopeCaption.Inlines.Add(new Run { Text = "." });
    }

    private void AlbumScopeLink_Click(Hyperlink sender, HyperlinkClickEventArgs args)
    {
        var file = TargetFile;
        if (file is null || AlbumScope is not { } scope)
        {
            return;
        }

        try
        {
            // The stored setting changes first, and the local flag only flips if that succeeds. A
            // failed write leaves the form and the caption as they were.
            ChapterMetadataManager.Shared.SetAlbumFieldsOwn(!_tagFormGroupOwn, file, scope.Context);
        }
        catch (Exception ex)
        {
            // The failure is reported through the confirmation line, which
            // ViewModel_PropertyChanged repaints.
            _viewModel.SaveTagsConfirmation = "Could not save: " + ex.Message;
            return;
        }

        _tagFormGroupOwn = !_tagFormGroupOwn;
        UpdateSaveTagsTooltip();
        // Switching back to shared values reloads the form from them. Switching to the group's own
        // keeps the values typed so far, and only the caption changes.
        if (!_tagFormGroupOwn)
        {
            PrefillAlbumForm();
        }
        else
        {
            RenderAlbumScopeCaption();
        }
        UpdateSaveButtonState();
    }

    private void GroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Edits are committed before the group index moves. The text boxes still hold the old
        // group's keys at this point.
        CommitTrackEdits();
        // SelectedIndex is -1 while the combo is being cleared. Math.Max turns that into group 0.
        _tagFormGroupIndex = Math.Max(0, GroupComboBox.SelectedIndex);
        ReloadTagFormTracks();
        PrefillAlbumForm();
    }

    /// <summary>Shows the selected release's format and, for a file without groups, its
    /// tracklist; then refills the album form.</summary>
    private void UpdateSelectedAlbumInfo()
    {
        var album = _tagService.SelectedAlbum;
        SelectedFormatPanel.Visibility = Visibility.Collapsed;
        if (album is not null && !string.IsNullOrEmpty(album.Format))
        {
            // Blu-ray and DVD formats are drawn in blue, and every other format in gray.
            bool isVideoDisc = album.Format.Contains("Blu-ray", StringComparison.OrdinalIgnoreCase)
                || album.Format.Contains("DVD", StringComparison.OrdinalIgnoreCase);
            SelectedAlbumFormat.Text = album.Format;
            var formatBrush = isVideoDisc
                ? new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue)
                : new SolidColorBrush(Microsoft.UI.Colors.Gray);
            SelectedAlbumFormat.Foreground = formatBrush;
            SelectedFormatIcon.Foreground = formatBrush;
            SelectedFormatPanel.Visibility = Visibility.Visible;
        }

        // The read-only tracklist is shown only for a file without groups. With groups, the
        // editable title fields take its place.
        bool showTracks = album?.Tracks?.Count > 0 && _tagFormGroups.Count == 0;
        TrackListScroller.Visibility = showTracks ? Visibility.Visible : Visibility.Collapsed;
        NoReleaseNote.Visibility = showTracks || _tagFormGroups.Count > 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (showTracks)
        {
            TracksHeader.Text = "Tracks (from release):";
            // At most 20 tracks are listed. For example, a 26-track release shows 20 tracks and "+
            // 6 more tracks...".
            TrackListRepeater.ItemsSource = album!.Tracks!.Take(20).ToList();
            if (album.Tracks.Count > 20)
            {
                MoreTracksText.Text = $"+ {album.Tracks.Count - 20} more tracks...";
                MoreTracksText.Visibility = Visibility.Visible;
            }
            else
            {
                MoreTracksText.Visibility = Visibility.Collapsed;
            }
        }

        PrefillAlbumForm();
    }

    /// <summary>Fills the album fields from the selected release, or from the target
    /// source's stored values when none is selected, and captures the baselines.</summary>
    private void PrefillAlbumForm()
    {
        var album = _tagService.SelectedAlbum;
        string artist = "";
        string title = "";
        string year = "";
        string? groupContext = SelectedKeySet?.GroupContext;

        if (album is not null)
        {
            artist = album.Artist ?? "";
            title = album.Title ?? "";
            // Only the year is kept. For example, "1997-05-12" and "1997" both give "1997", and a
            // date shorter than four characters gives an empty year.
            year = album.ReleaseDate is { Length: >= 4 } ? album.ReleaseDate.Substring(0, 4) : "";
        }
        else if (TargetFile is { } source)
        {
            var manager = ChapterMetadataManager.Shared;
            // An audio CD is looked up by its CD disc id. Other sources are looked up by path,
            // which prefers the mount point over the file path.
            if (source.IsAudioCD && !string.IsNullOrEmpty(source.CdDiscID))
            {
                artist = manager.GetAlbumArtistWithDiscID(source.CdDiscID) ?? "";
                title = manager.GetAlbumTitleWithDiscID(source.CdDiscID) ?? "";
                year = manager.GetAlbumYearWithDiscID(source.CdDiscID) ?? "";
            }
            else
            {
                string path = !string.IsNullOrEmpty(source.MountPoint) ? source.MountPoint : source.FilePath;
                artist = manager.GetAlbumArtist(path, source.IsSACD, groupContext) ?? "";
                title = manager.GetAlbumTitle(path, source.IsSACD, groupContext) ?? "";
                year = manager.GetAlbumYear(path, source.IsSACD, groupContext) ?? "";
            }
        }

        var metadata = ChapterMetadataManager.Shared;
        string albumArtist = "";
        string genre = "";
        if (TargetFile is { } file)
        {
            if (file.IsAudioCD && !string.IsNullOrEmpty(file.CdDiscID))
            {
                albumArtist = metadata.GetAlbumArtistTagWithDiscID(file.CdDiscID) ?? "";
                genre = metadata.GetAlbumGenreWithDiscID(file.CdDiscID) ?? "";
            }
            else
            {
                string path = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
                albumArtist = metadata.GetAlbumArtistTag(path, file.IsSACD, groupContext) ?? "";
                genre = metadata.GetAlbumGenre(path, file.IsSACD, groupContext) ?? "";
            }
        }
        // A genre from the selected release replaces the stored one. An empty or missing release
        // genre keeps the stored value.
        if (album?.Genre is { Length: > 0 } releaseGenre)
        {
            genre = releaseGenre;
        }

        // The flag suppresses AlbumField_TextChanged while the fields are written, so the tints
        // are computed once, after the baselines are set.
        _prefilling = true;
        ArtistField.Text = artist;
        AlbumField.Text = title;
        YearField.Text = year;
        AlbumArtistField.Text = albumArtist;
        GenreField.Text = genre;
        _prefilling = false;

        _artistBaseline = artist;
        _albumBaseline = title;
        _yearBaseline = year;
        _albumArtistBaseline = albumArtist;
        _genreBaseline = genre;

        var target = TargetFile;
        // Own-fields mode needs both a group context and a target file. Otherwise the form always
        // shows the shared values.
        _tagFormGroupOwn = groupContext != null && target is not null
            && ChapterMetadataManager.Shared.AlbumFieldsAreOwn(target, groupContext);
        RenderAlbumScopeCaption();
        UpdateSaveTagsTooltip();
        UpdateFieldTints();
        UpdateSaveButtonState();
    }

    private void AlbumField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_prefilling)
        {
            return;
        }
        UpdateFieldTints();
        UpdateSaveButtonState();
    }

    private void UpdateFieldTints()
    {
        TintField(ArtistField, _artistBaseline);
        TintField(AlbumField, _albumBaseline);
        TintField(YearField, _yearBaseline);
        TintField(AlbumArtistField, _albumArtistBaseline);
        TintField(GenreField, _genreBaseline);
    }

    private static void TintField(TextBox box, string baseline)
    {
        // An empty baseline never tints a field, so filling in a value that was blank is not
        // marked as a change.
        bool changed = !string.IsNullOrEmpty(baseline) && box.Text != baseline;
        box.BorderBrush = changed ? AmberBrush : null;
    }

    /// <summary>The album as the form currently describes it; null when both artist and
    /// album are empty.</summary>
    private AlbumMetadata? BuildFormAlbum()
    {
        var artist = ArtistField.Text.Trim();
        var title = AlbumField.Text.Trim();
        var year = YearField.Text.Trim();
        // A form with both artist and album blank yields null, not an album with empty strings.
        if (string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(title))
        {
            return null;
        }

        var selected = _tagService.SelectedAlbum;
        // The typed fields replace only the text values. The id, source, cover URL, tracks and
        // format still come from the selected release, and without one the source defaults to
        // MusicBrainz.
        return new AlbumMetadata(
            selected?.Id ?? string.Empty,
            selected?.Source ?? TagSource.MusicBrainz,
            title,
            artist,
            string.IsNullOrEmpty(year) ? null : year,
            selected?.CoverArtUrl,
            selected?.Tracks,
            selected?.Format,
            string.IsNullOrWhiteSpace(AlbumArtistField.Text) ? null : AlbumArtistField.Text.Trim(),
            string.IsNullOrWhiteSpace(GenreField.Text) ? null : GenreField.Text.Trim());
    }

    private bool HasFormTags =>
        !string.IsNullOrWhiteSpace(ArtistField.Text) || !string.IsNullOrWhiteSpace(AlbumField.Text);

    private void UpdateSaveButtonState()
    {
        // This reads the tag service's artwork, not the preview. A strip thumbnail shown while the
        // large image loads is not counted.
        bool hasArtwork = _tagService.AlbumArtwork != null && _tagService.AlbumArtwork.Length != 0;
        // Save Tags can write artwork alone. Apply to Source needs artist or album text. Both stay
        // disabled while a picked image is still loading, so a thumbnail is never saved in its
        // place.
        SaveTagsButton.IsEnabled = (HasFormTags || hasArtwork) && !_isLoadingChosenArtwork;
        SaveTagsButton.Opacity = SaveTagsButton.IsEnabled ? 1.0 : 0.6;
        ApplyToSourceButton.IsEnabled = HasFormTags && !_isLoadingChosenArtwork;
        ApplyToSourceButton.Opacity = ApplyToSourceButton.IsEnabled ? 1.0 : 0.6;
        ChosenArtworkRing.IsActive = _isLoadingChosenArtwork;
        ChosenArtworkRing.Visibility = _isLoadingChosenArtwork ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveTagsButton_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = App.GetService<MainViewModel>();
        // The view model is fetched from the service container again here rather than reusing the
        // field.
        if (viewModel != null)
        {
            var album = BuildFormAlbum();
            var artwork = _tagService.AlbumArtwork;
            // The apply is started and not awaited, so the dialog hides straight away while the
            // files are written.
            viewModel.ApplyTagsToFilesAsync(album, artwork);
        }
        Hide();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Hide();
    }
}
