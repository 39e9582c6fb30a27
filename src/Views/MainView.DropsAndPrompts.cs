/*
 * Handles drops onto the view and the dialogs they lead to, along with folder picking and a prompt
 * for describing a crash. Dropped files are routed by kind: rip logs open a verification dialog,
 * other files and folders go to the view model, and images dropped on the artwork area are checked
 * by content, stored as user artwork and then tied to one loaded source through a second dialog.
 * Outcomes and failures are written to the view model's log instead of being thrown. Code that
 * touches the view model checks it for null first.
 */
namespace LosslessExtract.Views;

using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Preview;
using Microsoft.Graphics.Display;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.System.Display;
using WinRT.Interop;
using DragEventArgs = Microsoft.UI.Xaml.DragEventArgs;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
   /// <summary>Read the body of what went wrong (optional, for the user's own context). Null if cancelled.</summary>
   private async Task<string?> AskCrashDescriptionAsync()
   {
      var panel = new StackPanel { Spacing = 8, MinWidth = 330 };
      panel.Children.Add(new TextBlock
      {
         Text = "This saves the console log to your Desktop and opens a new email to " +
            "support@vendor.example. Attach the saved file before sending. Nothing is sent " +
            "until you send it yourself.",
         TextWrapping = TextWrapping.Wrap,
         FontSize = 12,
         Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x99, 0x99, 0x99))
      });
      panel.Children.Add(new TextBlock
      {
         Text = "What went wrong?",
         FontSize = 12,
         FontWeight = FontWeights.SemiBold
      });
      var descriptionBox = new TextBox
      {
         AcceptsReturn = true,
         TextWrapping = TextWrapping.Wrap,
         Height = 90,
         FontSize = 12
      };
      panel.Children.Add(descriptionBox);
      // A ContentDialog needs a XamlRoot before it can show; here it is taken from this control.
      var dialog = new ContentDialog
      {
         Title = "Send this log to support",
         Content = panel,
         PrimaryButtonText = "Continue in Email",
         CloseButtonText = "Cancel",
         DefaultButton = ContentDialogButton.Primary,
         XamlRoot = XamlRoot
      };
      // Focus is given once the dialog has opened, so the user can type straight away.
      dialog.Opened += (_, _) => descriptionBox.Focus(FocusState.Programmatic);
      var result = await dialog.ShowAsync();
      // Whitespace is trimmed, so Continue with a blank box yields an empty string, not null; any
      // other way of closing, Escape included, counts as cancel.
      return result == ContentDialogResult.Primary ? descriptionBox.Text.Trim() : null;
   }

   private async void OnArtworkAreaDrop(object? sender, DragEventArgs e)
   {
      // The hover visuals are reset before any checks, so the area returns to its idle look even
      // when the drop carries nothing usable.
      ArtworkPlaceholderIcon.Source = new BitmapImage(
          new Uri("ms-appx:///Assets/Icons/photo.png"));
      ArtworkPlaceholderTitle.Text = "No artwork loaded";
      ArtworkDropBorder.BorderThickness = new Thickness(0);
      ArtworkDropBorder.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

      if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
      IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
      foreach (var item in items)
      {
         if (item is not StorageFile file) continue;
         var ext = file.FileType.ToLowerInvariant();
         // The extension only pre-filters; the content is checked after the bytes are read.
         if (ext is not ".jpg" and not ".jpeg" and not ".png") continue;
         try
         {
            var buffer = await FileIO.ReadBufferAsync(file);
            var bytes = new byte[buffer.Length];
            using (var reader = DataReader.FromBuffer(buffer))
               reader.ReadBytes(bytes);

            // Trust the magic bytes, not the extension (renamed files, etc.).
            if (XMLMetadataManager.DetectImageExtension(bytes) is null)
            {
               ViewModel?.AppendLog("⚠️ Could not load artwork: not a JPEG or PNG image\n");
               // A file that fails the content check ends the loop, so later dropped images are
               // not tried; an exception instead moves on to the next item.
               break;
            }

            // The artwork is stored and shown before any source is chosen, so it stays loaded even
            // if the picker is dismissed.
            TagService.SetUserArtwork(bytes);
            UpdateArtworkDisplay();
            ViewModel?.AppendLog($"🎨 Artwork loaded: {file.Name}\n");
            await AttachDroppedArtworkAsync(bytes);
            break;
         }
         catch (Exception ex)
         {
            ViewModel?.AppendLog($"⚠️ Failed to load artwork: {ex.Message}\n");
         }
      }
   }

   private async Task AttachDroppedArtworkAsync(byte[] bytes)
   {
      var files = ViewModel?.Files;
      // With no loaded sources the artwork remains user artwork only and no prompt appears.
      if (files is null || files.Count == 0) return;

      MediaFile? target = null;
      // A single source is chosen without asking; with several, the user picks one from a dialog
      // built below.
      if (files.Count == 1)
      {
         target = files[0];
      }
      else
      {
         var panel = new StackPanel { Spacing = 8 };
         panel.Children.Add(new TextBlock
         {
            Text = "The artwork will be embedded in that source's files during extraction.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
         });

         var picker = new ContentDialog
         {
            Title = "Apply artwork to which source?",
            Content = panel,
            CloseButtonText = "Don't apply",
            XamlRoot = XamlRoot
         };
         foreach (var file in files)
         {
            var captured = file;   // MediaFile is a reference type; safe per-iteration capture
            var button = new Button
            {
               Content = $"{file.Name} ({file.FileExtension})",
               HorizontalAlignment = HorizontalAlignment.Stretch,
               FontSize = 12
            };
            // A click sets the target and hides the dialog; Don't apply closes it with the target
            // still null, which ends the method below.
            button.Click += (_, __) => { target = captured; picker.Hide(); };
            panel.Children.Add(button);
         }
         _ = await picker.ShowAsync();
      }

      if (target is null) return;
      try
      {
         // Saves the bytes against the chosen source, refreshes its tag indicators so the change
         // shows, and records its Id as the owner of the dropped artwork.
         ChapterMetadataManager.Shared.SaveArtwork(bytes, target);
         target.RefreshSavedTagIndicators();
         TagService.DraggedArtworkOwnerId = target.Id;
         ViewModel?.AppendLog($"🎨 Artwork attached to {target.Name}\n");
      }
      catch (Exception ex)
      {
         ViewModel?.AppendLog($"⚠️ Could not attach artwork: {ex.Message}\n");
      }
   }

   private async Task<bool> ShowMismatchAlertAsync(string fileName, int entryTitles, string playlistLabel, int localChapters, bool titlesOnly)
   {
      // The dialog is rooted on the main window's content; without one nothing can show, and the
      // answer is treated the same as Skip.
      var xamlRoot = App.Current?.MainWindow?.Content?.XamlRoot;
      if (xamlRoot is null) return false;
      // Example: 12 titles against 10 chapters tells the user the first 10 chapters get titles.
      var dialog = new ContentDialog
      {
         Title = "Track Count Mismatch",
         Content = $"The community entry for {fileName} has {entryTitles} titles but {playlistLabel} " +
          $"has {localChapters} chapters. Titles will be applied in order to the first {Math.Min(entryTitles, localChapters)}.",
             PrimaryButtonText = "Apply",
             CloseButtonText = "Skip",
             XamlRoot = xamlRoot
      };
      return (await dialog.ShowAsync()) == ContentDialogResult.Primary;
   }
   private async void OnBrowseClick(object sender, RoutedEventArgs e)
   {
      var picker = new FolderPicker();
      picker.SuggestedStartLocation = PickerLocationId.MusicLibrary;
      picker.FileTypeFilter.Add("*");

      // Desktop pickers need an owner window handle, which is attached only when a main window
      // exists.
      if (App.Current.MainWindow is { } window)
      {
         var hwnd = WindowNative.GetWindowHandle(window);
         InitializeWithWindow.Initialize(picker, hwnd);
      }

      var folder = await picker.PickSingleFolderAsync();
      // Cancelling yields null and leaves the output directory unchanged.
      if (folder is not null && ViewModel is not null)
         ViewModel.OutputDirectory = folder.Path;
   }

   private async void OnEditCueTimesClick(object sender, RoutedEventArgs e)
   {
      // The clicked element's Tag carries the MediaFile; any other sender is ignored.
      if ((sender as FrameworkElement)?.Tag is not MediaFile file) return;
      await CueTimeEditorDialog.ShowDialogAsync(file);
   }

   private async void OnFileDrop(object sender, DragEventArgs e)
   {
      // While the video picture is up, drops are ignored entirely, and the border stroke is left
      // as it is.
      if (IsVideoPictureUp) return;
      // Restores the drop border's idle stroke, a translucent gray, before the drop's contents are
      // examined.
      DropBorderPath.Stroke = new SolidColorBrush(ColorHelper.FromArgb(77, 128, 128, 128));
      if (ViewModel is null) return;

      if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
      var items = await e.DataView.GetStorageItemsAsync();
      // Counted over all dropped items, folders included, and passed to both add methods so they
      // can tell a lone drop from a batch.
      var isSingleItem = items.Count == 1;
      // Items are handled in drop order, each awaited before the next begins.
      foreach (var item in items)
      {
         if (item is StorageFile file)
         {
            // Rip logs are matched by extension, ignoring case, and opened for verification
            // instead of being added.
            if (Path.GetExtension(file.Path).Equals(".log", StringComparison.OrdinalIgnoreCase))
               await VerifyRipLogDialog.ShowForFileAsync(file.Path);
            else
               await ViewModel.AddFileAsync(file.Path, true, isSingleItem);
         }
         else if (item is StorageFolder folder)
         {
            await ViewModel.AddFolderAsync(folder.Path, isSingleItem);
         }
      }
   }
}
