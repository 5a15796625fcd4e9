/*
 * Code-behind for the contestant draw view, where pressing Enter in the manual name box asks the
 * view model to add an applicant.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DealOrNoDeal.ViewModels;

namespace DealOrNoDeal.Views;

public partial class ContestantDrawView
{
    public ContestantDrawView()
    {
        InitializeComponent();
    }

    private void OnManualNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (DataContext is ContestantDrawViewModel vm)
        {
            vm.AddApplicant();
            // Marking the key handled stops Enter from routing further after the add.
            e.Handled = true;
        }
    }
}
