using System.Windows.Input;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// The Artwork tab: a drop target for pictures whose context menu offers "Remove Artwork" only
/// while <see cref="Flow"/> carries a removal command (the view sets it for the disc's own
/// embedded picture, not for a dropped or identified one).
/// </summary>
public sealed class ArtworkTabView : Grid
{
    private readonly MenuFlyoutItem _removeItem = new() { Text = "Remove Artwork" };

    public ArtworkTabFlow Flow { get; } = new();

    public ArtworkTabView()
    {
        // The menu is declared in XAML, so it is only there once the tab has loaded.
        Loaded += (_, _) =>
        {
            if (ContextFlyout is not MenuFlyout menu)
            {
                return;
            }

            menu.Opening -= Menu_Opening;
            menu.Opening += Menu_Opening;
        };
    }

    private void Menu_Opening(object? sender, object e)
    {
        if (sender is not MenuFlyout menu)
        {
            return;
        }

        _removeItem.Command = Flow.RemovalCommand;
        bool listed = menu.Items.Contains(_removeItem);
        if (Flow.RemovalCommand is null && listed)
        {
            menu.Items.Remove(_removeItem);
        }
        else if (Flow.RemovalCommand is not null && !listed)
        {
            menu.Items.Add(_removeItem);
        }
    }
}

/// <summary>
/// What the Artwork tab may do with the picture it shows.
/// </summary>
public sealed class ArtworkTabFlow
{
    public ICommand? RemovalCommand { get; set; }
}
