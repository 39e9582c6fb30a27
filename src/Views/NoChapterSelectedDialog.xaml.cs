/*
 * Builds a message page, wraps it in a padding-free dark ContentDialog anchored to the main
 * window, and hands the page its host. The caller's await ends when OK hides it.
 */
using System;
using System.Threading.Tasks;

using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

public sealed partial class NoChapterSelectedDialog : Page
{
	private ContentDialog? _parentDialog;

	public NoChapterSelectedDialog()
	{
		InitializeComponent();
	}

	public static async Task ShowDialogAsync()
	{
		var noChapterSelectedDialog = new NoChapterSelectedDialog();

		var dialog = new ContentDialog
		{
			Content = noChapterSelectedDialog,
			XamlRoot = App.Current.MainWindow?.Content?.XamlRoot,
			Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 44, 44, 44)),
			Resources =
			{
				["ContentDialogPadding"] = new Microsoft.UI.Xaml.Thickness(0)
			}
		};

		// Must be set before awaiting ShowAsync, since that await lasts until the dialog is
		// closed.
		noChapterSelectedDialog._parentDialog = dialog;

		await dialog.ShowAsync();
	}

	private void OKButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
	{
		_parentDialog?.Hide();
	}
}
