using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Models;

/// <summary>
/// One loaded source (disc folder, ISO, MKV, audio CD, DSD folder) as a row of the source list:
/// what analysis found, what the user selected, and the display rows built from both.
/// </summary>
public partial class MediaFile : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public string FilePath { get; private init; } = "";
    public string FileExtension => Path.GetExtension(FilePath);

    public bool IsSACD { get; private init; }
    public bool IsNetworkSACD { get; init; }
    public bool IsDsdFolder { get; private init; }
    public bool IsBDMV { get; private init; }
    public bool IsAudioCD { get; private init; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string _name = "";

    [ObservableProperty]
    private string? _mountPoint;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FileIconPath), nameof(FileFormatName), nameof(ShowsBackupButton))]
    private bool _isAudioTS;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FileIconPath), nameof(FileFormatName), nameof(ShowsBackupButton))]
    private bool _isVideoTS;

    [ObservableProperty]
    private bool _isEncrypted;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProcessingInfo), nameof(IsBusy))]
    private bool _isAnalyzing;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private string? _analysisError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy), nameof(ShowCompletionCheckmark))]
    private bool _isExtracting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCompletionCheckmark))]
    private bool _isExtracted;

    [ObservableProperty]
    private bool _isEjectableDisc;

    /// <summary>Content-derived disc ID (see DiscIDGenerator); set by GenerateAndCacheDiscID.</summary>
    public string? DiscID { get; private set; }

    // Audio CD facts from the TOC/CD-Text read.
    [ObservableProperty]
    private string? _cdDiscID;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _cdArtist;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _cdAlbumTitle;

    [ObservableProperty]
    private bool _cdIsHDCD;

    public long? CdLeadOutSector { get; set; }
    public long? CdAudioSessionLeadOutLBA { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsAccurateRipBadge), nameof(AccurateRipToolTip))]
    private int _accurateRipPressings;

    // DSD folder album facts read from the DSF ID3 tags.
    public string? DsdAlbumArtist { get; set; }
    public string? DsdAlbumTitle { get; set; }
    public string? DsdAlbumYear { get; set; }

    // Disc menus (Blu-ray HDMV/BD-J, DVD-Audio menu domain).
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsDiscMenuButton))]
    private bool _hasDiscMenu;

    public bool DiscMenuIsBDJ { get; set; }
    public DvdaMenuTargets? DvdaMenu { get; set; }

    private List<AudioStream> _availableStreams = new();
    public List<AudioStream> AvailableStreams
    {
        get => _availableStreams;
        set
        {
            _availableStreams = value ?? new();
            RebuildDisplayItems();
            OnPropertyChanged();
            OnPropertyChanged(nameof(FirstStream2CH));
            OnPropertyChanged(nameof(FirstStream6CH));
            OnPropertyChanged(nameof(Has2CHArea));
            OnPropertyChanged(nameof(Has6CHArea));
            OnPropertyChanged(nameof(AvailableFormatNames));
            NotifySelectionCountChanged();
        }
    }

    private List<CDTrack> _cdTracks = new();
    public List<CDTrack> CdTracks
    {
        get => _cdTracks;
        set { _cdTracks = value ?? new(); RebuildDisplayItems(); OnPropertyChanged(); NotifySelectionCountChanged(); }
    }

    /// <summary>DVD chapters per title number.</summary>
    private Dictionary<int, List<ChapterInfo>> _titleChapters = new();
    public Dictionary<int, List<ChapterInfo>> TitleChapters
    {
        get => _titleChapters;
        set { _titleChapters = value ?? new(); RebuildDisplayItems(); OnPropertyChanged(); }
    }

    /// <summary>Blu-ray chapters per title index (AudioStream.TitleIndex).</summary>
    private Dictionary<int, List<ChapterInfo>> _bdmvChaptersByTitle = new();
    public Dictionary<int, List<ChapterInfo>> BdmvChaptersByTitle
    {
        get => _bdmvChaptersByTitle;
        set { _bdmvChaptersByTitle = value ?? new(); RebuildDisplayItems(); OnPropertyChanged(); }
    }

    /// <summary>Chapters of a Blu-ray whose playlists are not split per title.</summary>
    public List<ChapterInfo>? BdmvChapters { get; set; }

    private List<ChapterInfo>? _mkvChapters;
    public List<ChapterInfo>? MkvChapters
    {
        get => _mkvChapters;
        set { _mkvChapters = value; RebuildDisplayItems(); OnPropertyChanged(); }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedFormatIndex))]
    private OutputFormat? _selectedOutputFormat;

    /// <summary>Output format per stream index.</summary>
    private Dictionary<int, OutputFormat> _streamFormats = new();
    public Dictionary<int, OutputFormat> StreamFormats
    {
        get => _streamFormats;
        set
        {
            _streamFormats = value ?? new();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedFormatIndex));
            foreach (var item in StreamDisplayItems) item.NotifyFormatChanged();
            foreach (var item in TitleDisplayItems) item.NotifyFormatChanged();
        }
    }

    // Selection state. Keys: CD track numbers; stream indices; DVD "title:chapter"; Blu-ray and
    // MKV "streamIndex:chapterNumber"; whole DVD titles; whole Blu-ray titles (title indices).
    private HashSet<int> _selectedTracks = new();
    public HashSet<int> SelectedTracks
    {
        get => _selectedTracks;
        set { _selectedTracks = value ?? new(); OnPropertyChanged(); NotifySelectionChanged(); }
    }

    private HashSet<int> _selectedStreamIndices = new();
    public HashSet<int> SelectedStreamIndices
    {
        get => _selectedStreamIndices;
        set { _selectedStreamIndices = value ?? new(); OnPropertyChanged(); NotifySelectionChanged(); }
    }

    public HashSet<string> SelectedChapters { get; set; } = new();
    public HashSet<string> SelectedBdmvChapters { get; set; } = new();
    public HashSet<string> SelectedMkvChapters { get; set; } = new();
    public HashSet<int> SelectedTitles { get; set; } = new();
    public HashSet<int> SelectedBdmvStreams { get; set; } = new();

    /// <summary>SACD areas the user has opened ("2CH", "6CH").</summary>
    public HashSet<string> ExpandedAreas { get; } = new();
    public bool Is2CHExpanded => ExpandedAreas.Contains("2CH");
    public bool Is6CHExpanded => ExpandedAreas.Contains("6CH");

    // Verdict caches per stream index: this machine's probe, the community database's, dual mono.
    public Dictionary<int, UpsampledDetector.Finding> UpsampledByStreamIndex { get; } = new();
    public Dictionary<int, UpsampledDetector.Finding> CommunityUpsampledByStreamIndex { get; } = new();
    public Dictionary<int, bool> MonoByStreamIndex { get; } = new();

    [ObservableProperty]
    private bool _hasSavedAlbumTags;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSavedArtwork))]
    private byte[]? _savedArtworkBytes;

    public bool HasSavedArtwork => SavedArtworkBytes is { Length: > 0 };

    /// <summary>Display rows, rebuilt whenever the streams, tracks or chapters change.</summary>
    public List<StreamDisplayItem> StreamDisplayItems { get; private set; } = new();
    public List<TitleDisplayItem> TitleDisplayItems { get; private set; } = new();
    public List<CDTrackDisplayItem> CDTrackDisplayItems { get; private set; } = new();
    public List<SACDTrackDisplayItem> SACDTrackDisplayItems { get; private set; } = new();
    public List<SACDTrackDisplayItem> SACDTrackDisplayItems2CH { get; private set; } = new();
    public List<SACDTrackDisplayItem> SACDTrackDisplayItems6CH { get; private set; } = new();

    public static MediaFile FromPath(string path, bool isSACD = false, bool isDsdFolder = false, bool isBluRay = false,
        bool isDVD = false, bool isDVDAudio = false, bool isAudioCD = false, bool isNetworkSACD = false)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        var name = Directory.Exists(path) ? Path.GetFileName(trimmed) : Path.GetFileNameWithoutExtension(trimmed);
        // A drive root ("E:\") has no file name; show the path itself.
        if (string.IsNullOrEmpty(name)) name = path;
        return new MediaFile
        {
            FilePath = path,
            Name = name,
            IsSACD = isSACD,
            IsNetworkSACD = isNetworkSACD,
            IsDsdFolder = isDsdFolder,
            IsBDMV = isBluRay,
            IsAudioCD = isAudioCD,
            // A DVD counts as DVD-Audio until analysis finds only VIDEO_TS and switches it over
            // (the DVD-Audio branch of AddFileAsync relies on the flag already being set).
            IsAudioTS = isDVD || isDVDAudio,
        };
    }

    public string DisplayName
    {
        get
        {
            if (IsAudioCD && !string.IsNullOrEmpty(CdAlbumTitle))
                return string.IsNullOrEmpty(CdArtist) ? CdAlbumTitle! : $"{CdArtist} — {CdAlbumTitle}";
            return Name;
        }
    }

    /// <summary>True while analysis is still filling the row in.</summary>
    public bool IsProcessingInfo => IsAnalyzing;
    public bool IsBusy => IsAnalyzing || IsExtracting;
    public bool ShowCompletionCheckmark => IsExtracted && !IsExtracting;
    public bool IsGenericMedia => !IsSACD && !IsBDMV && !IsAudioTS && !IsVideoTS && !IsAudioCD;

    public bool ShowsAccurateRipBadge => AccurateRipPressings > 0;
    public string AccurateRipToolTip => AccurateRipPressings == 1
        ? "AccurateRip knows 1 pressing of this disc"
        : $"AccurateRip knows {AccurateRipPressings} pressings of this disc";

    public AudioStream? FirstStream2CH => AvailableStreams.Where(s => s.Area == "2CH").OrderBy(s => s.Index).FirstOrDefault();
    public AudioStream? FirstStream6CH => AvailableStreams.Where(s => !string.IsNullOrEmpty(s.Area) && s.Area != "2CH").OrderBy(s => s.Index).FirstOrDefault();
    public bool Has2CHArea => FirstStream2CH != null;
    public bool Has6CHArea => FirstStream6CH != null;

    /// <summary>This machine's verdict for a stream, else the community's.</summary>
    public UpsampledDetector.Finding? EffectiveUpsampledFinding(AudioStream stream) =>
        UpsampledByStreamIndex.TryGetValue(stream.Index, out var own) ? own
        : CommunityUpsampledByStreamIndex.TryGetValue(stream.Index, out var community) ? community : null;

    public bool UpsampledFindingIsCommunity(AudioStream stream) =>
        !UpsampledByStreamIndex.ContainsKey(stream.Index) && CommunityUpsampledByStreamIndex.ContainsKey(stream.Index);

    /// <summary>Formats this source can write for a stream, from its codec's bucket.</summary>
    public IEnumerable<OutputFormat> GetAvailableFormats(AudioStream stream) =>
        CodecBuckets.FilterForSource(CodecBuckets.CapableFormats(CodecBuckets.Resolve(stream.CodecName, this)), IsAudioCD);

    /// <summary>Format names offered by the file-level picker (the first stream's formats).</summary>
    public List<string> AvailableFormatNames => FormatNames(AvailableStreams.FirstOrDefault() is { } s
        ? GetAvailableFormats(s)
        : CodecBuckets.FilterForSource(CodecBuckets.CapableFormats(CodecBuckets.Resolve(null, this)), IsAudioCD));

    public int SelectedFormatIndex => IndexOfFormat(AvailableFormatNames, SelectedOutputFormat);

    internal static List<string> FormatNames(IEnumerable<OutputFormat> formats) =>
        formats.Where(f => f != OutputFormat.BestAvailable).Select(f => f.ToString()).ToList();

    internal static int IndexOfFormat(List<string> names, OutputFormat? format) =>
        format is { } f ? Math.Max(0, names.IndexOf(f.ToString())) : 0;

    // The row's "selected of total": both count chapters while any chapter is ticked, else streams.
    private int SelectedChapterCount => SelectedChapters.Count + SelectedBdmvChapters.Count + SelectedMkvChapters.Count;
    public int TotalExtractableCount => IsAudioCD ? CdTracks.Count
        : SelectedChapterCount > 0
            ? StreamDisplayItems.Sum(s => s.ChapterItems.Count) + TitleDisplayItems.Sum(t => t.ChapterItems.Count)
            : AvailableStreams.Count;
    public int SelectedExtractableCount => IsAudioCD ? SelectedTracks.Count
        : SelectedChapterCount > 0 ? SelectedChapterCount : SelectedStreamIndices.Count;
    public bool HasSelectedItems => SelectedExtractableCount > 0;

    /// <summary>Computes the content-derived disc ID once; an audio CD uses its TOC disc ID.</summary>
    public void GenerateAndCacheDiscID()
    {
        if (!string.IsNullOrEmpty(DiscID)) return;
        DiscID = ChapterMetadataManager.Shared.ResolveDiscID(this);
        OnPropertyChanged(nameof(DiscID));
    }

    public void RaisePropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

    public void NotifySelectionCountChanged()
    {
        OnPropertyChanged(nameof(SelectedExtractableCount));
        OnPropertyChanged(nameof(TotalExtractableCount));
        OnPropertyChanged(nameof(HasSelectedItems));
    }

    internal void NotifySelectionChanged()
    {
        foreach (var item in CDTrackDisplayItems) item.RaiseIsSelectedChanged();
        foreach (var item in SACDTrackDisplayItems) item.RaiseIsSelectedChanged();
        foreach (var item in StreamDisplayItems)
        {
            item.RaiseIsSelectedChanged();
            foreach (var chapter in item.ChapterItems) chapter.RaiseIsSelectedChanged();
        }
        foreach (var item in TitleDisplayItems) item.RaiseIsSelectedChanged();
        NotifySelectionCountChanged();
    }

    /// <summary>Re-reads saved album tags and artwork for this source from the metadata store.</summary>
    public void RefreshSavedTagIndicators()
    {
        HasSavedAlbumTags = ChapterMetadataManager.Shared.HasSavedAlbumTags(this);
        SavedArtworkBytes = ChapterMetadataManager.Shared.GetArtwork(this);
    }

    /// <summary>Rebuilds the display rows so every title shows its stored name.</summary>
    public void RefreshChapterDisplayNames()
    {
        RebuildDisplayItems();
        OnPropertyChanged(nameof(DisplayName));
    }

    /// <summary>Updates the names shown by the existing rows without rebuilding them (keeps expansion and focus).</summary>
    public void RefreshChapterDisplayNamesInPlace()
    {
        foreach (var item in StreamDisplayItems) item.RefreshNames();
        foreach (var item in TitleDisplayItems) item.RefreshNames();
        foreach (var item in CDTrackDisplayItems) item.RefreshNames();
        foreach (var item in SACDTrackDisplayItems) item.RefreshNames();
        OnPropertyChanged(nameof(DisplayName));
    }

    private void RebuildDisplayItems()
    {
        // Rows are rebuilt when chapters or streams change; the ones the user had open stay open.
        var openStreams = StreamDisplayItems.Where(i => i.IsExpanded).Select(i => i.StreamIndex).ToHashSet();
        var openTitles = TitleDisplayItems.Where(i => i.IsExpanded).Select(i => i.TitleNumber).ToHashSet();

        CDTrackDisplayItems = IsAudioCD ? CdTracks.Select(t => new CDTrackDisplayItem(this, t)).ToList() : new();

        SACDTrackDisplayItems = IsSACD
            ? AvailableStreams.OrderBy(s => s.TrackNumber ?? s.Index + 1).Select(s => new SACDTrackDisplayItem(this, s)).ToList()
            : new();
        SACDTrackDisplayItems2CH = SACDTrackDisplayItems.Where(t => t.Area == "2CH").ToList();
        SACDTrackDisplayItems6CH = SACDTrackDisplayItems.Where(t => !string.IsNullOrEmpty(t.Area) && t.Area != "2CH").ToList();

        TitleDisplayItems = IsAudioTS || IsVideoTS
            ? AvailableStreams.Where(s => s.TitleNumber.HasValue).GroupBy(s => s.TitleNumber!.Value).OrderBy(g => g.Key)
                .Select(g => new TitleDisplayItem(this, g.Key, g.OrderBy(s => s.Index).ToList())).ToList()
            : new();

        StreamDisplayItems = !IsSACD && !IsAudioCD && !IsAudioTS && !IsVideoTS
            ? AvailableStreams.OrderBy(s => s.Index).Select(s => new StreamDisplayItem(this, s, ChaptersOf(s))).ToList()
            : new();

        foreach (var item in StreamDisplayItems) item.IsExpanded = openStreams.Contains(item.StreamIndex);
        foreach (var item in TitleDisplayItems) item.IsExpanded = openTitles.Contains(item.TitleNumber);

        OnPropertyChanged(nameof(CDTrackDisplayItems));
        OnPropertyChanged(nameof(SACDTrackDisplayItems));
        OnPropertyChanged(nameof(SACDTrackDisplayItems2CH));
        OnPropertyChanged(nameof(SACDTrackDisplayItems6CH));
        OnPropertyChanged(nameof(TitleDisplayItems));
        OnPropertyChanged(nameof(StreamDisplayItems));
        OnPropertyChanged(nameof(CanGapless));
        OnPropertyChanged(nameof(IsGapless));
        OnPropertyChanged(nameof(FileSizeString));
    }

    // Blu-ray streams list their title's chapters; an MKV's streams all share the file's chapters.
    private List<ChapterInfo> ChaptersOf(AudioStream stream)
    {
        if (IsBDMV)
            return stream.TitleIndex is int t && BdmvChaptersByTitle.TryGetValue(t, out var chapters) ? chapters
                : BdmvChapters ?? new();
        return MkvChapters ?? new();
    }

    internal static string FormatNumber(int n) => n.ToString("D2", CultureInfo.InvariantCulture);
}
