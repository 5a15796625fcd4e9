/*
 * Code-behind for the About view; it only loads its markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
