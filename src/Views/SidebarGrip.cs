using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

/// <summary>
/// Grip bar for the sidebar, showing a west-east resize cursor.
/// </summary>
public sealed class SidebarGrip : Grid
{

    public SidebarGrip()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);

        Loaded += (_, _) =>
        {
            // The cursor is set again on Loaded, so the resize shape also applies once the grip is
            // in the tree.
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        };
    }
}
