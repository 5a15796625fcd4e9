/*
 * Code-behind that only loads the cast display view's XAML markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class DisplayCastView
{
    public DisplayCastView()
    {
        InitializeComponent();
    }
}
