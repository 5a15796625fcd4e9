// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selvavel.Shared;

public static class TextBoxSelectionHelper
{
    /// <summary>Every text box in the app selects all its text when it gets focus, by keyboard or mouse.</summary>
    public static void EnableGlobalSelectAllOnFocus()
    {
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((sender, _) => ((TextBox)sender).SelectAll()));
        // A click that gives the box focus would otherwise place the caret and drop the selection.
        EventManager.RegisterClassHandler(typeof(TextBox), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((sender, e) =>
            {
                var box = (TextBox)sender;
                if (box.IsKeyboardFocusWithin) return;
                box.Focus();
                e.Handled = true;
            }));
    }
}
