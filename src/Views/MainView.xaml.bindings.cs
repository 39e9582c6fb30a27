/*
 * Wires the main view's output folder text, progress area, log, file list, clear button and
 * playback slider to view-model properties in code. Each binding comes from one helper that sets
 * the view model as source and resolves value converters by resource key. The percentage run is
 * the exception: a property-changed handler refreshes it directly instead of through a binding.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;

namespace LosslessExtract.Views;

/// <summary>
/// View-model bindings of the output folder text, the progress area, the
/// log, the file list and the player controls.
/// </summary>
public sealed partial class MainView
{
    private void ApplyViewModelBindings(
        TextBlock outputDirectoryText,
        ProgressBar countingProgressBar,
        Border extractionIndeterminateBorder,
        Grid progressPercentPanel,
        Border extractionCounterBorder,
        TextBlock extractionCounterText,
        Run progressPercentRun,
        TextBlock logOutputText,
        StackPanel emptyListPanel,
        ItemsControl filesList,
        Button clearCompletedButton,
        Button extractionLockedButton,
        Slider playbackSlider)
    {
        var outputDirectoryBinding = CreateViewModelBinding("OutputDirectory");
        // The fallback text is shown when the path cannot be resolved.
        outputDirectoryBinding.FallbackValue = "~/Music/LExt";
        outputDirectoryText.SetBinding(TextBlock.TextProperty, outputDirectoryBinding);

        countingProgressBar.SetBinding(ProgressBar.IsIndeterminateProperty, CreateViewModelBinding("IsIndeterminateProgress"));
        countingProgressBar.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ShowsCountingBar", "BoolToVisibilityConverter"));
        extractionIndeterminateBorder.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("IsExtractionIndeterminate", "BoolToVisibilityConverter"));
        progressPercentPanel.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ShowProgressPercent", "BoolToVisibilityConverter"));
        extractionCounterBorder.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("ShowExtractionCounter", "BoolToVisibilityConverter"));
        extractionCounterText.SetBinding(TextBlock.TextProperty, CreateViewModelBinding("ExtractionCounterText"));

        // The run gets its first value before the handler is attached, so it is not blank until
        // the first change notification.
        progressPercentRun.Text = ViewModel.CurrentProgressPercent.ToString();
        ViewModel.PropertyChanged += (_, args) =>
        {
            // A null or empty property name signals that all properties changed, so the percentage
            // is refreshed in that case too.
            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == "CurrentProgressPercent")
                progressPercentRun.Text = ViewModel.CurrentProgressPercent.ToString();
        };

        logOutputText.SetBinding(TextBlock.TextProperty, CreateViewModelBinding("LogOutput"));

        // The empty panel and the list bind the same count path and converter and differ only in
        // the parameter, "0" here and "1" for the list.
        emptyListPanel.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("Files.Count", "CountToVisibilityConverter", "0"));
        filesList.SetBinding(ItemsControl.ItemsSourceProperty, CreateViewModelBinding("Files"));
        filesList.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("Files.Count", "CountToVisibilityConverter", "1"));

        // OneTime reads the command once when the binding is applied, so a later replacement of
        // the command object would not reach the button.
        clearCompletedButton.SetBinding(ButtonBase.CommandProperty, CreateViewModelBinding("ClearCompletedFilesCommand", mode: BindingMode.OneTime));
        // Both this button and the locked button go through the inverse converter, so they are
        // disabled while extraction runs.
        clearCompletedButton.SetBinding(Control.IsEnabledProperty, CreateViewModelBinding("IsExtracting", "InverseBoolConverter"));
        clearCompletedButton.SetBinding(UIElement.VisibilityProperty, CreateViewModelBinding("HasCompletedFiles", "BoolToVisibilityConverter"));
        extractionLockedButton.SetBinding(Control.IsEnabledProperty, CreateViewModelBinding("IsExtracting", "InverseBoolConverter"));

        playbackSlider.SetBinding(RangeBase.MaximumProperty, CreateViewModelBinding("MaxDuration"));
        // The default OneWay mode means moving the slider does not write the time back to the view
        // model.
        playbackSlider.SetBinding(RangeBase.ValueProperty, CreateViewModelBinding("CurrentTime"));
    }

    private Binding CreateViewModelBinding(string path, string? converterKey = null, object? converterParameter = null, BindingMode mode = BindingMode.OneWay)
    {
        var binding = new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = mode,
        };
        // With no converter key the parameter is ignored and values pass through unconverted.
        if (converterKey is not null)
        {
            // The view's own resources take precedence over application resources for the same
            // key. A resource that is not a value converter fails the cast here.
            binding.Converter = (IValueConverter)(Resources.TryGetValue(converterKey, out var local)
                ? local
                : Application.Current.Resources[converterKey]);
            binding.ConverterParameter = converterParameter;
        }
        return binding;
    }
}
