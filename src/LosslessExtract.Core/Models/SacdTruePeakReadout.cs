using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Models;

/// <summary>
/// The true-peak readout of one SACD area on its row: the area's tracks decoded to PCM as extraction decodes them and
/// measured, with the progress while that runs. Above 0 dBTP, PCM made from the area goes over full scale: it warns.
/// Colours are "#RRGGBB" / "#AARRGGBB" strings for the view's HexToBrushConverter.
/// </summary>
public partial class SacdTruePeakReadout : ObservableObject
{
    private const string WarningColour = "#F7630C", ClearColour = "#6CCB5F";

    public SacdTruePeakReadout(string area) => Area = area;

    /// <summary>The area as the row names it ("Stereo", "Multichannel").</summary>
    public string Area { get; }

    /// <summary>How much of the area is measured, 0..1.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanText))]
    private double _fraction;

    [ObservableProperty]
    private bool _isScanning;

    /// <summary>The area's highest true peak in dBTP, once measured.</summary>
    [ObservableProperty]
    private double? _peak;

    // Every figure below follows from these two.
    partial void OnIsScanningChanged(bool value) => OnPropertyChanged(string.Empty);
    partial void OnPeakChanged(double? value) => OnPropertyChanged(string.Empty);

    public bool IsDone => !IsScanning && Peak is not null;
    public bool IsVisible => IsScanning || IsDone;
    public bool ShowsWarning => IsDone && Peak > 0;
    public bool ShowsGlyph => IsDone && !ShowsWarning;

    public string ScanText => $"Measuring true peak… {Math.Round(Fraction * 100).ToString(CultureInfo.InvariantCulture)}%";

    private string PeakText => Peak is double p
        ? (double.IsNegativeInfinity(p) ? "−∞" : p.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)) + " dBTP"
        : "";

    public string Summary => !IsDone ? ""
        : ShowsWarning ? $"True peak {PeakText}: PCM made from this area goes over full scale"
        : $"True peak {PeakText}: no overs in PCM";

    public string SummaryForeground => ShowsWarning ? WarningColour : ClearColour;
    public string PillText => IsDone ? PeakText : "";
    // The pill's ground is its text colour at a fifth of its strength; before a result it has none.
    public string PillBackground => IsDone ? "#33" + SummaryForeground[1..] : "";
    public string PillForeground => SummaryForeground;

    public string PillToolTip => !IsDone ? ""
        : $"{Area} area decoded to PCM at {SettingsManager.Instance.SacdFlacSampleRate} Hz, as extraction does, and measured with "
          + $"ffmpeg's EBU R128 meter: highest true peak {PeakText}."
          + (ShowsWarning ? " Above 0 dBTP the PCM files clip unless the level is lowered." : "");

    /// <summary>
    /// Measures the area's tracks (all of one area, in track order) once; nothing is shown for an area that is not
    /// decoded to PCM (DST) or could not be read. Start it on the UI thread: the progress comes back to it.
    /// </summary>
    public async Task MeasureAsync(SACDExtractor sacd, string sourcePath, IReadOnlyList<AudioStream> tracks, CancellationToken cancellationToken = default)
    {
        if (IsScanning || Peak is not null || tracks.Count == 0) return;
        IsScanning = true;
        try
        {
            Peak = await sacd.MeasureTruePeakAsync(sourcePath, tracks, new Progress<double>(f => Fraction = f), cancellationToken);
        }
        finally
        {
            IsScanning = false;
        }
    }
}
