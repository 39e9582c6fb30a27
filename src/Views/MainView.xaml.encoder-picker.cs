using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Views;
using Microsoft.UI.Xaml;

namespace LosslessExtract.Views;

/// <summary>
/// Encoder-format picker (the per-card format chips). Every still-Ready file
/// gets re-targeted in one step, then each card re-picks the matching chip.
/// </summary>
public sealed partial class MainView
{
    private void OnFormatPicked(MediaFile target, TargetAudioFormat picked)
    {
        var kind = EncoderAvailability.Classify(picked, target);
        // Whether an encoder is located feeds only the OtherCodec case.
        var encoderInstalled = AixFfmpegCodecResolver.Default().Locate() is not null;
        bool needsInstallEncoderDialog =
            kind == EncoderAvailability.Kind.NeedsInstall
            || (kind == EncoderAvailability.Kind.OtherCodec && !encoderInstalled);

        // The branch order matters: the install and unsupported checks come first, so a codec row
        // never reaches the output-only or source-row branches.
        if (needsInstallEncoderDialog)
        {
            // Show a dialog naming the encoder that is needed.
            _ = ShowEncoderRequiredDialogAsync(kind, picked.DisplayName);
        }
        else if (kind == EncoderAvailability.Kind.Unsupported)
        {
            // Informational dialog: this target can't be produced.
            _ = ShowUnsupportedTargetDialogAsync(target, picked);
        }
        else if (picked.Codec is not null)
        {
            // Encoder row: recompile every Ready file against it, then
            // re-pick the matching chip on every card.
            _ = ViewModel.CompileAllAndCreatePlan((mediaFile, oldTargetPath, _, plan) =>
            {
                // The reconciliation is started without awaiting, so the callback returns at once
                // and failures are not observed here.
                _ = RunCompileReconciliationAsync(mediaFile, oldTargetPath, plan);
                return ValueTask.CompletedTask;
            });
            // Every card is rebuilt with the picked format, so each one re-selects the same chip.
            foreach (var fileToHighlight in ViewModel.Files)
                RebuildFormatListForFile(fileToHighlight, picked);
        }
        else if (picked.IsOutputOnly)
        {
            // Output-row pick. A file with no codec to wrap its mapped
            // stream in, or with no mapped streams, goes back to Ready;
            // then every card is resynced and every file recompiled.
            if (string.IsNullOrEmpty(target.CodecToWrapCurrentMappedStreamIn)
                || target.MappedStreams.Count == 0)
            {
                // This runs before the recompile so the reset file is part of the new plan.
                target.FileState = FileState.Ready;
            }
            foreach (var fileToResync in ViewModel.Files)
                RebuildFormatListForFile(fileToResync);
            _ = ViewModel.CompileAllAndCreatePlan((mediaFile, oldTargetPath, _, plan) =>
            {
                _ = RunCompileReconciliationAsync(mediaFile, oldTargetPath, plan);
                return ValueTask.CompletedTask;
            });
        }
        else if (picked.IsBitPerfectMatch(target))
        {
            // Source row picked: drop the target settings so the file goes
            // back to its source shape, resync every card and recompile.
            target.ClearTarget();
            foreach (var fileToResync in ViewModel.Files)
                RebuildFormatListForFile(fileToResync);
            _ = ViewModel.CompileAllAndCreatePlan((mediaFile, oldTargetPath, _, plan) =>
            {
                _ = RunCompileReconciliationAsync(mediaFile, oldTargetPath, plan);
                return ValueTask.CompletedTask;
            });
        }
        else
        {
            // Any other row goes through the VM's TargetAudioFormat setter.
            target.TargetAudioFormat = picked;
            // Only the picked file's card is rebuilt; the other files keep their targets.
            RebuildFormatListForFile(target);
        }
    }
}
