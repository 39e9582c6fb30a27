using LosslessExtract.Core.Models;
using LosslessExtract.Services;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace LosslessExtract.Views;

/// <summary>
/// Jump-list / file-source swap + name-conflict dialog.
/// </summary>
public sealed partial class MainView
{
    private async Task ShowNameConflictDialogAsync(WritePlan conflictPlan)
    {
        var Strings = LosslessExtract.Core.Localization.LocalizationService.Instance;
        // The count picks singular or plural: 1 gives "File", and 0 or more than 1 give "Files".
        var fileWord = conflictPlan.TotalFileCount == 1 ? Strings["Common.File"] : Strings["Common.Files"];
        var dialog = new ContentDialog
        {
            Title = Strings["Main.OutputFolderNotEmptyTitle"],
            Content = Strings.Format("Main.OutputFolderConflictBody", conflictPlan.TotalFileCount, fileWord),
            PrimaryButtonText = Strings["Dialog.Rename"],
            CloseButtonText = Strings["Dialog.Cancel"],
            DefaultButton = ContentDialogButton.Primary,
            // Use XamlRoot so the dialog centers on the parent window.
            XamlRoot = this.XamlRoot,
        };

        var result = await SafeContentDialog.ShowAsync(dialog);
        // Only the primary button restarts extraction with Rename; Cancel or dismissing leaves the
        // conflict unresolved.
        if (result == ContentDialogResult.Primary)
            await ViewModel.StartExtractionWithStrategyAsync(CollisionStrategy.Rename);
    }

    private async Task SwitchTitleSourceAsync(MediaFile mediaFile, int titleSelected)
    {
        // Step A: OUTER TIER. Gate on the chapters stream type id rather than
        // on the title itself, because the tier is a disc-level property.
        int currentChaptersStreamType = mediaFile.ChaptersStreamType;
        // Chapters stream type 0x02 marks the filelist tier.
        const int chaptersStreamTypeFilelist = 0x02;
        bool currentIsFilelist = (currentChaptersStreamType == chaptersStreamTypeFilelist);
        // -2 always asks for the filelist tier; in the filelist tier an index stays there only if
        // that addition is in filelist inner mode.
        bool wantsFilelist = (titleSelected == -2)
            || (currentIsFilelist && mediaFile.IsFilelistInnerModeAt(titleSelected));

        FileProperties? rereadProperties = null;
        // Tier change from titles to filelist: per-title mix visibility is switched off before the
        // properties are read again.
        if (!currentIsFilelist && wantsFilelist)
        {
            // Titles -> Filelist.
            await ViewModel.DemandPerTitleMixVisibilityAsync(mediaFile.SourcePath, false);
            rereadProperties = await FileProperties.CreateFromMediaFile(
                mediaFile,
                NestedSourcePopup.XamlRoot);
        }
        else if (currentIsFilelist && !mediaFile.IsFilelistInnerModeAt(titleSelected))
        {
            // Filelist -> Titles, activating the target title index.
            await ViewModel.DemandPerTitleMixVisibilityAsync(mediaFile.SourcePath, true, titleToActivate: titleSelected);
            rereadProperties = await FileProperties.CreateFromMediaFile(
                mediaFile,
                NestedSourcePopup.XamlRoot);
        }
        else if (currentIsFilelist)
        {
            // Filelist -> Filelist, sibling-source swap. Apply the picked
            // source in place, then re-read the scan.
            var selected = mediaFile.Additions![titleSelected];
            // An empty or null sibling list skips the swap but the scan is still read again.
            if (selected.FilelistSource is { Count: > 0 } siblingPaths)
                await mediaFile.WithFilelistSourceAsync(siblingPaths);
            rereadProperties = await FileProperties.CreateFromMediaFile(
                mediaFile,
                NestedSourcePopup.XamlRoot);
        }

        // Reset every addition's active target so no stale per-title state
        // is carried into the new context.
        if (rereadProperties is not null)
        {
            // Additions is assumed non-null after a re-read.
            foreach (var otherAddition in rereadProperties.Additions!)
                otherAddition.ActiveTargetState = new MediaFileTargetState();
        }

        // Step B: INNER MODE within current outer tier.
        if (currentIsFilelist)
        {
            // Outer = Filelist. Re-scan the concrete filelist source.
            // titleSelected == -2 is the outer-filelist gesture;
            // titleSelected >= 0 is a direct jump to the indexed Addition.
            if (mediaFile.FilelistSource is null || mediaFile.FilelistSource.Count == 0) return;

            Title selectedSeed;
            if (titleSelected == -2)
            {
                // -2 reuses the filelist's own current index as the seed.
                selectedSeed = mediaFile.FilelistSource[mediaFile.FilelistSource.Index];
            }
            else
            {
                var addition = mediaFile.Additions![titleSelected];
                selectedSeed = mediaFile.FilelistSource[addition.Index];
            }

            var merged = await FileProperties.CreateFromMediaFile(
                [selectedSeed.SourceFilePath],
                mediaFile,
                NestedSourcePopup.XamlRoot,
                onlyGetMaxLevelOfWanted: false);

            // Overriding Index after the scan makes it the last write.
            if (titleSelected != -2)
                merged.FilelistSource!.Index = titleSelected;

            AisleOrchestrator.MergeWith(mediaFile, merged);
            Log(AppText.Get("Main.SwitchedSourceWithinFilelistMode",
                selectedSeed.SourceFilePath[selectedSeed.SourceFilePath.LastIndexOf('\\')..],
                titleSelected));
        }
        else if (titleSelected >= 0
                 && mediaFile.Additions != null
                 && titleSelected < mediaFile.Additions.Count)
        {
            // Outer = Titles, direct jump to a title on disc. The host title is
            // replayed with the target title added as an extra title.
            var selected = mediaFile.Additions[titleSelected];
            var selectedTitle = LiveScanning.Titles![selected.Index];
            string replayUrl = LiveScanning.DiscUrl ?? mediaFile.SourcePath;

            // Titles with a positive Hour take the previous title as host, others take the next
            // one; with index 0 and no hour the host is 1.
            int hostTitleIdx = selectedTitle.Hour > 0
                ? selected.Index - 1
                : selected.Index + 1;

            // A host index of -1 has no range and only the extra title is scanned.
            var titleTask = hostTitleIdx < 0
                ? FileProperties.CreateFromMediaFile(
                    replayUrl,
                    extraTitles: [selectedTitle.TitleIndex],
                    mediaFile: mediaFile,
                    onlyGetMaxLevelOfWanted: false)
                : FileProperties.CreateFromMediaFile(
                    replayUrl,
                    titleIndexRange: (hostTitleIdx, hostTitleIdx),
                    extraTitles: [selectedTitle.TitleIndex],
                    mediaFile: mediaFile,
                    onlyGetMaxLevelOfWanted: false);

            var mediaFiles = await titleTask;
            AisleOrchestrator.MergeWith(mediaFile, mediaFiles);
            Log(AppText.Get("Main.SwitchedSource", selected.Index));
        }
        else
        {
            Log(AppText.Get("Main.NoSelectionMade"));
        }

        // Recompile every file; the merge instructions of the old target get
        // their matching lines indexed first.
        _ = ViewModel.CompileAllAndCreatePlan((mediaFile, oldTargetPath, __, plan) =>
        {
            if (!string.IsNullOrEmpty(oldTargetPath)
                && mediaFile.Additions != null)
            {
                // Matching lines are those containing the item count and mix mode; a null mix mode
                // counts as 1.
                string pattern = $"{ItemCount}, {AudioTitleMixMode ?? 1}";
                string modp = oldTargetPath.TrimEnd('/');
                foreach (var a in mediaFile.Additions)
                {
                    FilesystemOperationService.AppendIndexToLinesWhere(
                        (BuildConstructor.OutputDirectory + "\\Intermediate\\MergeInstructions").Replace("\\\\",  "\\"),
                        Path.GetFileNameWithoutExtension(modp.Remove(modp.LastIndexOf('/') + 1) + a.UniqueId) + ".txt",
                        (l) => l.Contains(pattern), 2);
                }
            }

            _ = RunCompileReconciliationAsync(mediaFile, oldTargetPath, plan);
            return ValueTask.CompletedTask;
        });
    }

    private async Task SwitchFileSourceAsync(MediaFile mediaFile, int sourceSelected)
    {
        // In filelist mode, re-scan the chosen filelist.
        await FileProperties.CreateFromMediaFile([mediaFile.FilelistSource!.Default
            .Select(f => f.SourceFilePath ?? f.Path).Nullify().ToArray()![sourceSelected]],
            mediaFile,
            NestedSourcePopup.XamlRoot);
    }

    private async Task DisableMkvButtonsAsync(MediaFile mediaFile, bool tempDisplay)
    {
        foreach (var additionToSwitch in mediaFile.Additions ?? [])
        {
            additionToSwitch.ActiveTitleSelectionIcon = mediaFile.ChaptersStreamType == 0x01
                ? (mediaFile.AudioTitleMixMode == 0 ? "" : "") : "";

            // Provisional display with mixed title states enables every toggle and turns on only
            // the names starting with '~'.
            if (tempDisplay && mediaFile.TitlesIsMixtureOfStates())
            {
                additionToSwitch.ActiveTitleToggleButtonIsEnabled = true;
                additionToSwitch.ActiveTitleToggleIsOn = additionToSwitch.Name?.StartsWith('~') == true;
            }
            else
            {
                // Otherwise a toggle is enabled only for selected titles and is on for selected
                // titles or names starting with '~'.
                additionToSwitch.ActiveTitleToggleButtonIsEnabled = additionToSwitch.TitleIsSelected();
                additionToSwitch.ActiveTitleToggleIsOn = additionToSwitch.Name?.StartsWith('~') == true
                            || additionToSwitch.TitleIsSelected();
            }
        }
    }

    /// <summary>
    /// Jump-list row tap — delegates to MainViewModel.SwitchTitleSource.
    /// </summary>
    private async void FileSourcePopup_OpenHyperlinkButton(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not Addition hoveredTitle) return;
        // Rows with no active target name are ignored.
        if (string.IsNullOrEmpty(hoveredTitle.ActiveTargetState.Name)) return;
        if (FileSourcePopup.HoveredMediaFile is not MediaFile mediaFile) return;

        ViewModel.SwitchTitleSource(mediaFile, hoveredTitle);
    }
}
