/*
 * Code-behind that only loads the prize board editor's XAML markup.
 */
using System.Windows.Controls;

namespace DealOrNoDeal.Views;

public partial class PrizeBoardEditorView
{
    public PrizeBoardEditorView()
    {
        InitializeComponent();
    }
}
