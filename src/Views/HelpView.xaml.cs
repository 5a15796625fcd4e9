/*
 * Code-behind that only loads the help view's XAML markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class HelpView
{
    public HelpView()
    {
        InitializeComponent();
    }
}
