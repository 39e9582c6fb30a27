using LosslessExtract.Core.Models;
using Microsoft.UI.Xaml;

namespace LosslessExtract.Views;

/// <summary>
/// Chapters popup and extract verb handlers.
/// </summary>
public sealed partial class MainView
{
    /// <summary>
    /// Opens the chapters popup of the clicked file card and decides whether
    /// the extract verb becomes a correct verb.
    /// </summary>
    private void OpenChaptersPopupButtonClick(object sender, RoutedEventArgs e)
    {
        if (!GetContext(sender).IsEnabled) return;
        var context = sender.GetContext<MediaFile>();
        context.IsChaptersPopupOpen = true;
        // The first addition with a positive Hour gives the chapters naming scheme; without one
        // the default "$input.chp" is used.
        string pattern = context.Additions.FirstOrDefault(m => m.Hour is > 0)?.ChaptersSchemeGroup?.ChaptersSchemesList?.FirstOrDefault()?.Name ?? "$input.chp";
        // Reads the first physical audio file and throws if that list is null or empty.
        CorrectInsteadOfExtract = context.Name?.EndsWith(FilenameConstructor.GetFilenameWithExtension(pattern, "xml", PhysicalAudioService.PhysicalAudioFiles![0], DefaultVideoName, false), StringComparison.OrdinalIgnoreCase) is true;
    }

    /// <summary>
    /// Resets the verb to extract.
    /// </summary>
    private void ExtractVerbSplitButton_Click(object sender, RoutedEventArgs e)
    {
        CorrectInsteadOfExtract = false;
    }
}
