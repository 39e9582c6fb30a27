using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;
using Windows.UI;

namespace LosslessExtract.Views
{
	public sealed partial class MainView : UserControl, IVideoFrameSink
	{
		/// <summary>
		/// Writes a line to the console log, where the view model's messages go too.
		/// </summary>
		public void Log(string message) {
            ViewModel?.AppendLog(message + "\n");
        }

    }
}
