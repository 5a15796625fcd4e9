/*
 * Code-behind for a window with a custom title bar: dragging moves it, double-clicking toggles
 * maximize, and buttons minimize, maximize or close it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DealOrNoDeal;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be held down, so other buttons are ignored.
        if (e.ChangedButton != MouseButton.Left) return;

        // A double-click toggles the window size instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        DragMove();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
