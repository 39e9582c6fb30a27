/*
 * A Grid that can switch its pointer between the hand cursor and the default.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace LosslessExtract.Views;

public sealed class PlateSurface : Grid
{
	private bool _hand;

	public void SetHandCursor(bool hand)
	{
		// Skips rebuilding the cursor when the requested state is unchanged.
		if (hand == _hand) return;
		_hand = hand;
		ProtectedCursor = hand ? InputSystemCursor.Create(InputSystemCursorShape.Hand) : null;
	}
}
