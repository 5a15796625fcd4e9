/*
 * Code-behind for the host view that listens for F9 at window level while loaded, and normalizes
 * the contestant name on Enter or focus loss. The window subscription is made on Loaded and
 * removed on Unloaded, so it follows the view in and out of the visual tree.
 */
using System.Windows;
using System.Windows.Input;
using DealOrNoDeal.ViewModels;

namespace DealOrNoDeal.Views;

public partial class GameHostView
{
    private Window _hostWindow;

    public GameHostView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The preview handler sits on the containing window so F9 is seen wherever focus is within
        // it.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            _hostWindow.PreviewKeyDown += OnHostKeyDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow != null)
        {
            _hostWindow.PreviewKeyDown -= OnHostKeyDown;
        }
        _hostWindow = null;
    }

    private void OnHostKeyDown(object sender, KeyEventArgs e)
    {
        // Auto-repeat keys are ignored, so holding F9 runs the command once.
        if (e.Key != Key.F9 || e.IsRepeat)
        {
            return;
        }

        if (DataContext is not GameHostViewModel vm)
        {
            return;
        }

        var audienceVm = vm.AudienceVm;
        if (audienceVm == null || !audienceVm.IsAwaitingBadgeClear)
        {
            return;
        }

        vm.ClearPendingBadgeCommand.Execute(null);
        e.Handled = true;
    }

    private void OnContestantNameLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is GameHostViewModel vm)
        {
            vm.NormalizeContestantName();
        }
    }

    private void OnContestantNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is GameHostViewModel vm)
        {
            vm.NormalizeContestantName();
        }
    }
}
