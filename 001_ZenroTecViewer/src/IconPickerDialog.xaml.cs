/*
 * A dialog window that takes its data from an icon picker view model, closes itself when the view
 * model asks, and lets the user drag it by its card.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

public partial class IconPickerDialog : Window
{
    public IconPickerDialog(IconPickerDialogViewModel viewModel)
    {
        InitializeComponent();
        
        ArgumentNullException.ThrowIfNull(viewModel);
        
        DataContext = viewModel;
        
        // The view model's flag becomes DialogResult, so ShowDialog returns true when the user
        // accepts and false when they cancel.
        viewModel.CloseRequested += accepted =>
        {
            DialogResult = accepted;
            Close();
        };
    }
    
    private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
        }
    }
}
