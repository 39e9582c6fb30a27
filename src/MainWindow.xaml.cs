using LosslessExtract.Services;
using LosslessExtract.Views;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract;

/// <summary>
/// The main window: hosts MainView under a title bar drawn by the view, asks before quitting while
/// work is running, and shows the network alert when the licence server cannot be reached.
/// </summary>
public sealed partial class MainWindow : Window
{
    private bool _closeConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        // MainView draws its own 32-px title bar row; the caption buttons sit over it.
        ExtendsContentIntoTitleBar = true;
        AppWindow.Title = "Lossless Extract";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "app-icon.ico"));
        AppWindow.Closing += AppWindow_Closing;
        LicenseService.Instance.RetryWhenUnreachable = ShowNetworkAlertAsync;
    }

    /// <summary>
    /// True when nothing is running, or when the user agrees to quit and the running work is
    /// cancelled.
    /// </summary>
    public async Task<bool> ConfirmQuitAsync()
    {
        var viewModel = RootView.ViewModel;
        if (!viewModel.IsAnyProgressActive)
        {
            return true;
        }

        var dialog = new ContentDialog
        {
            Title = "Quit Lossless Extract?",
            Content = "An operation is still running. Quitting will stop it.",
            PrimaryButtonText = "Quit",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }
        viewModel.CancelCurrentOperation();
        return true;
    }

    /// <summary>Closes the window without asking, e.g. once an update's installer has started.</summary>
    public void CloseWithoutAsking()
    {
        _closeConfirmed = true;
        Close();
    }

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeConfirmed)
        {
            return;
        }
        // The close is held back while the user is asked, then done again without asking.
        args.Cancel = true;
        if (await ConfirmQuitAsync())
        {
            CloseWithoutAsking();
        }
    }

    /// <summary>
    /// Blocks with the network alert until the user picks Retry (true) or Quit, which ends the app.
    /// </summary>
    private async Task<bool> ShowNetworkAlertAsync(bool serverAnswered)
    {
        // The alert needs the view's XamlRoot, which exists only once the content has loaded.
        while (Content.XamlRoot == null)
        {
            await Task.Delay(100);
        }

        var alert = new NetworkAlertDialog(serverAnswered ? NetworkAlertType.ServerUnavailable : NetworkAlertType.InternetRequired);
        var dialog = new ContentDialog { Content = alert, XamlRoot = Content.XamlRoot };
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        alert.SetHostDialog(dialog);
        // Closing the alert without a button (Escape) shows it again.
        do
        {
            await dialog.ShowAsync();
        }
        while (alert.Result == default);

        if (alert.Result == NetworkAlertResult.Retry)
        {
            return true;
        }
        CloseWithoutAsking();
        Application.Current.Exit();
        return false;
    }
}
