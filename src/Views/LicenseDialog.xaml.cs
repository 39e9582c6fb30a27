/*
 * A page hosted inside a ContentDialog lets the user enter a serial, activate it through
 * LicenseService.Instance, open a renewal link, or request the serial by email. ShowDialogAsync
 * builds the page and the dialog, links them through _parentDialog, and awaits the dialog until it
 * closes. Typing reformats the serial and clears earlier results, while _isValidating stops a
 * second activation from starting during an awaited one. A valid serial hides this dialog before
 * ThankYouDialog is shown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LosslessExtract.Services;

namespace LosslessExtract.Views;

/// <summary>
/// License activation dialog.
/// </summary>
public sealed partial class LicenseDialog : Page
{
    /// <summary>
    /// Set by ShowDialogAsync; if the page is created any other way it stays null and the Hide
    /// calls are skipped.
    /// </summary>
    private ContentDialog? _parentDialog;
    /// <summary>
    /// Read by both the text handler and the activate handler so the button stays disabled while a
    /// validation is awaited.
    /// </summary>
    private bool _isValidating;

    public LicenseDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The returned task completes only when the dialog closes; expandForgotSerial opens the email
    /// retrieval panel from the start.
    /// </summary>
    public static async Task ShowDialogAsync(bool expandForgotSerial = false)
    {
        var licenseDialog = new LicenseDialog();
        
        var dialog = new ContentDialog
        {
            Content = licenseDialog,
            XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(255, 35, 33, 29)),
        };
        
        // Remove the outer padding so our custom UI fills the dialog
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);

        // Expand the forgot serial section if requested
        if (expandForgotSerial)
        {
            licenseDialog.ForgotSerialPanel.Visibility = Visibility.Visible;
        }

        // Assigned before ShowAsync because that await does not return until the dialog closes,
        // and the handlers need the reference while it is open.
        licenseDialog._parentDialog = dialog;
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Example: typing "ab12cd34e" is stripped and uppercased to "AB12CD34E", then grouped as
    /// "AB12-CD34-E". Assigning Text re-enters this handler, but the formatted text then matches
    /// and nothing is reassigned.
    /// </summary>
    private void SerialInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Auto-format serial number: XXXX-XXXX-XXXX-XXXX
        var text = SerialInputBox.Text.Replace("-", "").Replace(" ", "").ToUpper();
        
        // Limit to 16 characters
        if (text.Length > 16)
            text = text[..16];

        // Format with dashes
        if (text.Length > 0)
        {
            var formatted = "";
            for (int i = 0; i < text.Length; i++)
            {
                // Dashes go before indexes 4, 8 and 12, so the 16-character limit gives at most 19
                // characters.
                if (i > 0 && i % 4 == 0)
                    formatted += "-";
                formatted += text[i];
            }

            // Only update if different to avoid cursor jumping
            if (formatted != SerialInputBox.Text)
            {
                var cursorPos = SerialInputBox.SelectionStart;
                SerialInputBox.Text = formatted;
                // The cursor keeps its numeric index, clamped to the new length; inserted or
                // removed dashes do not shift it.
                SerialInputBox.SelectionStart = Math.Min(cursorPos, formatted.Length);
            }
        }

        // Reset state on text change
        ErrorMessage.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Collapsed;
        RenewButton.Visibility = Visibility.Collapsed;
        // An empty box, including one cleared to nothing, leaves activation disabled.
        ActivateButton.IsEnabled = !string.IsNullOrEmpty(SerialInputBox.Text) && !_isValidating;
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Rejects repeated clicks while a validation is still running.
        if (string.IsNullOrEmpty(SerialInputBox.Text) || _isValidating)
            return;

        _isValidating = true;
        ActivateButton.IsEnabled = false;
        ErrorMessage.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Collapsed;
        RenewButton.Visibility = Visibility.Collapsed;

        try
        {
            var isValid = await LicenseService.Instance.ValidateSerialAsync(SerialInputBox.Text);

            if (isValid)
            {
                // Show brief success inside the dialog
                SuccessPanel.Visibility = Visibility.Visible;

                // Close the license dialog, then show the celebration
                _parentDialog?.Hide();
                // ThankYouDialog opens only after this short pause following Hide.
                await System.Threading.Tasks.Task.Delay(100);
                await ThankYouDialog.ShowDialogAsync();
            }
            else
            {
                ErrorMessage.Text = "Invalid serial number. Please check and try again.";
                ErrorMessage.Visibility = Visibility.Visible;
            }
        }
        catch (LicenseService.RenewalRequiredException ex)
        {
            ErrorMessage.Text = ex.Message;
            ErrorMessage.Visibility = Visibility.Visible;
            RenewButton.Visibility = Visibility.Visible;
        }
        catch (LicenseService.LicenseException ex)
        {
            ErrorMessage.Text = ex.Message;
            ErrorMessage.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ErrorMessage.Text = $"An error occurred: {ex.Message}";
            ErrorMessage.Visibility = Visibility.Visible;
        }
        finally
        {
            _isValidating = false;
            // Re-evaluated from the current text, which may have changed during the await.
            ActivateButton.IsEnabled = !string.IsNullOrEmpty(SerialInputBox.Text);
        }
    }

    private async void RenewButton_Click(object sender, RoutedEventArgs e)
    {
        var uri = LicenseService.Instance.RenewalUri;
        // Nothing is launched when the service has no renewal address.
        if (uri is not null)
        {
            await Windows.System.Launcher.LaunchUriAsync(uri);
        }
    }
    private void ForgotSerialLink_Click(object sender, RoutedEventArgs e)
    {
        ForgotSerialPanel.Visibility = ForgotSerialPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void RetrieveEmailBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var email = RetrieveEmailBox.Text.Trim();
        // A loose check: any text containing both '@' and '.' enables sending.
        SendRetrieveButton.IsEnabled = email.Contains('@') && email.Contains('.');
        RetrieveResultText.Visibility = Visibility.Collapsed;
    }

    private async void SendRetrieveButton_Click(object sender, RoutedEventArgs e)
    {
        var email = RetrieveEmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email)) return;

        SendRetrieveButton.IsEnabled = false;
        RetrieveResultText.Visibility = Visibility.Collapsed;

        var response = await LicenseService.Instance.RetrieveLicenseAsync(email);

        RetrieveResultText.Text = response.Message;
        // The text colour is chosen by response.Success.
        RetrieveResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            response.Success
                ? Windows.UI.Color.FromArgb(255, 0, 204, 106)
                : Windows.UI.Color.FromArgb(255, 255, 59, 48));
        RetrieveResultText.Visibility = Visibility.Visible;
        SendRetrieveButton.IsEnabled = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing the dialog lets the awaiting ShowDialogAsync call complete.
        _parentDialog?.Hide();
    }
}
