using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, LosslessExtract.Core.Services.Preview.IVideoFrameSink
{
}
