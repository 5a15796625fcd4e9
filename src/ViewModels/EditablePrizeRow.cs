/*
 * Holds one prize slot's editable values (slot number, tier label defaulting to LOW, amount and
 * custom label), each exposed as a change-notifying property that the toolkit generates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;
using Microsoft.Win32;
using System.Windows;

namespace DealOrNoDeal.ViewModels;

public partial class EditablePrizeRow : ObservableObject
{
    [ObservableProperty]
    private int _slotNumber;
    [ObservableProperty]
    private string _tierLabel = "LOW";
    [ObservableProperty]
    private decimal _amount;
    [ObservableProperty]
    private string _customLabel = string.Empty;
}
