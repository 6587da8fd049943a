/*
 * Attaches handlers that set GlassScene's focus-visible flag for one element. Each call adds a
 * further set of handlers.
 */
using System.Windows;
using System.Windows.Input;

namespace LiquidGlass.Wpf.Rendering;

// The visible ring is reserved for keyboard navigation: pointer focus stays quiet, while tabbing into
// a control makes the signature ring appear. Centralised here so every control family stays identical.
internal static class GlassFocus
{
    public static void Track(UIElement element)
    {
        // Comparing with the element ignores focus events that bubble up from its children.
        element.GotKeyboardFocus += (_, e) => { if (e.NewFocus == element) GlassScene.SetIsFocusVisible(element, InputManager.Current.MostRecentInputDevice is KeyboardDevice); };
        element.LostKeyboardFocus += (_, e) => { if (e.OldFocus == element) GlassScene.SetIsFocusVisible(element, false); };
        element.PreviewMouseDown += (_, _) => GlassScene.SetIsFocusVisible(element, false);
        // Key.Left through Key.Down covers all four arrow keys.
        element.KeyDown += (_, e) => { if (element.IsKeyboardFocused && (e.Key == Key.Tab || e.Key is >= Key.Left and <= Key.Down)) GlassScene.SetIsFocusVisible(element, true); };
    }
}
