using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// Subtitle overlay coachmark.
/// </summary>
public sealed partial class MainView
{
    private void SubtitleCoachmark_Close(TeachingTip sender, object args)
    {
        // The tag is read before it is cleared; the cast accepts null.
        SettingsService.Settings.Subtitle.WasClosed = (string)SubtitleCoachmark.Tag;
        SubtitleCoachmark.Tag = null;
        _subtitleCoachmark.Dismiss();
    }
}
