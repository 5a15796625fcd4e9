/*
 * Code-behind that only loads the settings view's XAML markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class SettingsView
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
