/*
 * Supplies the content of a trial-verification network alert hosted in a ContentDialog. The
 * constructor fills the title and message for the alert type, and the Quit and Retry buttons store
 * their choice in Result and hide the host. SetHostDialog must be called before a click, or the
 * click sets Result without closing anything.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

public sealed partial class NetworkAlertDialog
{
    /// <summary>
    /// Stays None until a button is clicked, so a caller can tell a button choice from any other
    /// way of closing.
    /// </summary>
    public NetworkAlertResult Result { get; private set; }

    /// <summary>Host <see cref="ContentDialog"/> that contains this page.</summary>
    private ContentDialog? _hostDialog;

    public NetworkAlertDialog(NetworkAlertType alertType)
    {
        InitializeComponent();
        // Must follow InitializeComponent, because TitleText and MessageText exist only after the
        // markup loads.
        ConfigureForAlertType(alertType);
    }

    public void SetHostDialog(ContentDialog dialog) => _hostDialog = dialog;

    private void ConfigureForAlertType(NetworkAlertType alertType)
    {
        // Any other alert value leaves the title and message as the markup set them.
        switch (alertType)
        {
            case NetworkAlertType.InternetRequired:
                TitleText.Text = "Internet Connection Required";
                MessageText.Text =
                    "Trial verification requires an active internet connection. " +
                    "Please connect to the internet and relaunch the app.";
                break;
            case NetworkAlertType.ServerUnavailable:
                TitleText.Text = "Server Temporarily Unavailable";
                MessageText.Text =
                    "Our trial verification server is currently unavailable. " +
                    "Please try again in a few minutes.";
                break;
        }
    }

    private void QuitButton_Click(object sender, RoutedEventArgs e)
    {
        Result = NetworkAlertResult.Quit;
        // Result is set before Hide, so it is already in place for code that runs once the dialog
        // closes.
        _hostDialog?.Hide();
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        Result = NetworkAlertResult.Retry;
        _hostDialog?.Hide();
    }
}

/// <summary>Which trial-verification failure the alert explains.</summary>
public enum NetworkAlertType
{
    InternetRequired,
    ServerUnavailable
}

/// <summary>The button that closed the alert; None when it closed some other way.</summary>
public enum NetworkAlertResult
{
    None,
    Quit,
    Retry
}
