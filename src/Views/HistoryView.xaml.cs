/*
 * Code-behind that only loads the history view's XAML markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class HistoryView
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
