/*
 * Declares the bindable state of MainViewModel as private fields marked [ObservableProperty]. From
 * each one the CommunityToolkit.Mvvm source generator builds a public property that drops the
 * underscore and capitalizes the name, so _isExtracting becomes IsExtracting. That property raises
 * PropertyChanging and PropertyChanged only when the new value differs from the stored one. The
 * file holds fields only and no logic.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel;
using Windows.Storage.Pickers;
using Windows.Security.Credentials.UI;
using Windows.Security.Credentials;
using WinRT.Interop;
using Microsoft.Win32;
using Windows.System;
using Microsoft.Extensions.DependencyInjection;
using LosslessExtract.Disc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.ViewModels;

/// <summary>
/// ViewModel dedicated to handling disc ripping and menu presentation.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    #region Observable Properties

    /// <summary>
    /// Because the type is nullable, the generated CurrentlyExtractingIndex property can be null as
    /// well as hold an index.
    /// </summary>
    [ObservableProperty]
    private int? _currentlyExtractingIndex;

    [ObservableProperty]
    private bool _showingStreamSelector;

    [ObservableProperty]
    private bool _showingTagSearch;

    [ObservableProperty]
    private bool _showingLicenseDialog;

    [ObservableProperty]
    private bool _showingNetworkSACD;

    [ObservableProperty]
    private bool _showingAcoustIDNoResultsAlert;

    [ObservableProperty]
    private bool _showingNoChapterSelectedAlert;

    [ObservableProperty]
    private double _acoustIDProgress;

    [ObservableProperty]
    private bool _showingBDPlusAlert;

    [ObservableProperty]
    private bool _showingLicenseRequiredAlert;

    [ObservableProperty]
    private int? _streamSelectorFileIndex;

    [ObservableProperty]
    private bool _isBackingUp;

    [ObservableProperty]
    private bool _isIdentifyingWithAcoustID;

    [ObservableProperty]
    private bool _isWritingTags;

    [ObservableProperty]
    private double _tagWritingProgress;

    [ObservableProperty]
    private string? _backupType;

    [ObservableProperty]
    private string? _communityActivity;

    [ObservableProperty]
    private bool _isExtractionIndeterminate;

    [ObservableProperty]
    private string? _extractionPhaseLabel;

    [ObservableProperty]
    private bool _isVerifyingCD;

    [ObservableProperty]
    private bool _isVerifyingBackup;

    [ObservableProperty]
    private int _extractionItemNumber;

    [ObservableProperty]
    private int _extractionItemTotal;

    [ObservableProperty]
    private bool _isPlaying;

    /// <summary>
    /// A change to IsInDiscMenu also raises PropertyChanged for TimeRemainingFormatted, so bindings
    /// to that value refresh when this flag flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeRemainingFormatted))]
    private bool _isInDiscMenu;

    /// <summary>
    /// The generated setter compares values with EqualityComparer&lt;PlateControls?&gt;.Default, so
    /// assigning an equal value raises no notification, and changing members inside the same object
    /// does not notify through this property either.
    /// </summary>
    [ObservableProperty]
    private PlateControls? _plateControls;

    [ObservableProperty]
    private double _currentTime;

    [ObservableProperty]
    private double _maxDuration;

    [ObservableProperty]
    private string? _outputDirectory;

    [ObservableProperty]
    private bool _isExtracting;

    [ObservableProperty]
    private bool _isReadingDisc;

    /// <summary>
    /// Nothing in this file limits the range of Progress or the other double progress values.
    /// </summary>
    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _logOutput;

    [ObservableProperty]
    private bool _extractAsGapless;

    [ObservableProperty]
    private bool _generateCueSheet;

    #endregion
}
