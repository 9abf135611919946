using System.Windows;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

/// <summary>
/// One text or secret value. A secret is typed into a PasswordBox that is never bound: the view
/// model reads it through the resolver only when the user accepts.
/// </summary>
public partial class TextEntryDialog : Window
{
    public TextEntryDialog(TextEntryDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        ValueTextBox.Visibility = viewModel.IsSecret ? Visibility.Collapsed : Visibility.Visible;
        SecretPasswordBox.Visibility = viewModel.IsSecret ? Visibility.Visible : Visibility.Collapsed;
        viewModel.SetSecretValueResolver(() => SecretPasswordBox.Password);
        viewModel.CloseRequested += accepted => DialogResult = accepted;
        Loaded += (_, _) =>
        {
            viewModel.SetDialogOwner(this);
            if (viewModel.IsSecret)
            {
                SecretPasswordBox.Focus();
            }
            else
            {
                ValueTextBox.Focus();
                ValueTextBox.SelectAll();
            }
        };
    }
}
