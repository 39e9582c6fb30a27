/*
 * Works out which stream and chapter of an MKV or Blu-ray (BDMV) file to fingerprint, takes a
 * sample at that chapter's start, identifies an album from it and applies the album to the file.
 * The fingerprint path calls ExtractSampleForFingerprintingAsync, FingerprintAndIdentifyAlbumAsync
 * and ApplyAlbumToBDMVOrMKVAsync in that order, and stops without further messages when either of
 * the first two returns null. The file also shows a dialog when a disc eject fails, converts image
 * bytes to JPEG with Windows imaging, and declares two enums of result and choice values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Models;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace LosslessExtract.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        public enum SaveTagsToSourceResult
        {
            Applied,
            NeedsConfirmation,
            Failed
        }

        public enum CommunityReplaceChoice
        {
            Replace,
            ReplaceAndStopAsking,
            Cancel
        }

        /// <summary>
        /// Picks the selected MKV or BDMV chapter (or the selected stream), fingerprints a sample of it
        /// and applies the identified album to the file.
        /// </summary>
        private async Task FingerprintSelectedChapterAsync(MediaFile file, CancellationToken cancellationToken)
        {
            ChapterInfo? chapter = null;
            int? streamIndex = null;
            // MKV chapters take priority, so a file that has them never reaches the BDMV branch
            // even if IsBDMV is set.
            bool hasMkvChapters = file.MkvChapters != null && file.MkvChapters.Count > 0;

            if (hasMkvChapters)
            {
                // Keys have the form "stream:chapter", so "2:5" means stream index 2, chapter 5.
                // Malformed keys are skipped, and the loop stops at the first key that resolves
                // both parts. If no key yields a chapter, streamIndex keeps the last stream
                // matched and chapter stays null.
                foreach (var key in OrderChapterKeys(file.SelectedMkvChapters))
                {
                    var parts = key.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int strIdx) && int.TryParse(parts[1], out int chapterNum))
                    {
                        var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == strIdx);
                        if (stream != null)
                        {
                            streamIndex = stream.Index;
                            chapter = file.MkvChapters!.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                            if (chapter != null)
                                break;
                        }
                    }
                }
            }
            else if (file.IsBDMV)
            {
                if (file.SelectedBdmvChapters.Count > 0)
                {
                    // Only the first ordered key is tried. If its stream is missing, streamIndex
                    // stays null and the alert below is shown.
                    var firstKey = OrderChapterKeys(file.SelectedBdmvChapters).FirstOrDefault();
                    if (firstKey != null)
                    {
                        var parts = firstKey.Split(':');
                        if (parts.Length == 2 && int.TryParse(parts[0], out int strIdx) && int.TryParse(parts[1], out int chapterNum))
                        {
                            var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == strIdx);
                            if (stream != null)
                            {
                                streamIndex = stream.Index;
                                // A null TitleIndex becomes 0 through GetValueOrDefault.
                                if (file.BdmvChaptersByTitle.TryGetValue(stream.TitleIndex.GetValueOrDefault(), out var titleChapters))
                                    chapter = titleChapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                            }
                        }
                    }
                }
                else
                {
                    // With no chapters selected, the first selected stream is used, along with the
                    // first chapter of its title if one exists.
                    var selected = file.AvailableStreams.FirstOrDefault(s => s.IsSelected);
                    if (selected != null)
                    {
                        streamIndex = selected.Index;
                        if (file.BdmvChaptersByTitle.TryGetValue(selected.TitleIndex.GetValueOrDefault(), out var titleChapters) && titleChapters.Count > 0)
                            chapter = titleChapters[0];
                    }
                }
            }

            // Only a stream is required. A null chapter passes a null start time to the sample
            // extraction.
            if (!streamIndex.HasValue)
            {
                AppendLog("⚠\uFE0F No chapters or streams selected for fingerprinting\n");
                ShowingNoChapterSelectedAlert = true;
                return;
            }

            var sampleFile = await ExtractSampleForFingerprintingAsync(file, streamIndex, null, null, chapter?.StartTime, cancellationToken);
            if (sampleFile == null)
                return;

            // The chapter length is truncated to whole seconds, so 185.7 s becomes 185. With no
            // chapter the value is 120.
            int duration = (int)(chapter?.Duration.TotalSeconds ?? 120d);
            var album = await FingerprintAndIdentifyAlbumAsync(sampleFile, duration, cancellationToken);
            if (album == null)
                return;

            await ApplyAlbumToBDMVOrMKVAsync(file, album, cancellationToken);
        }

        private static async Task ShowEjectFailedDialogAsync(string root, string reason)
        {
            // The reason goes on its own line, and only when it is not blank.
            var details = string.IsNullOrWhiteSpace(reason) ? "" : "\n" + reason;
            // Trailing backslashes are trimmed from the root, so "E:\" is shown as "E:". XamlRoot
            // is null when there is no main window content.
            var dialog = new ContentDialog
            {
                Title = "Couldn't Eject Disc",
                Content = "Could not eject the disc in drive " + root.TrimEnd('\\') + details,
                CloseButtonText = "OK",
                XamlRoot = App.Current.MainWindow?.Content?.XamlRoot
            };

            // Any exception from showing the dialog is swallowed, so the caller continues either
            // way.
            try
            {
                await dialog.ShowAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes the given image bytes and re-encodes them as JPEG. Returns null when the image cannot be converted.
        /// </summary>
        private static async Task<byte[]?> ConvertImageToJpegAsync(byte[] imageBytes)
        {
            try
            {
                using var source = new InMemoryRandomAccessStream();
                await source.WriteAsync(imageBytes.AsBuffer());
                // The stream is rewound after writing so the decoder reads from the first byte.
                source.Seek(0);

                var decoder = await BitmapDecoder.CreateAsync(source);
                // Bgra8 with alpha ignored discards transparency, which JPEG cannot store.
                using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);

                using var output = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output);
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();

                // The buffer is sized from the stream after FlushAsync, so it holds the whole
                // encoded image. The stream is then rewound before reading.
                var jpegBytes = new byte[output.Size];
                output.Seek(0);
                await output.ReadAsync(jpegBytes.AsBuffer(), (uint)output.Size, InputStreamOptions.None);
                return jpegBytes;
            }
            catch
            {
                // Any failure to decode or encode gives null instead of an exception.
                return null;
            }
        }
    }
}
