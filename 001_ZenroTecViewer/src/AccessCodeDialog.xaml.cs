using System.Windows;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

public partial class AccessCodeDialog : Window
{
    public AccessCodeDialog(AccessCodeDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += accepted => DialogResult = accepted;
        Loaded += (_, _) =>
        {
            viewModel.SetDialogOwner(this);
            AccessCodeTextBox.Focus();
            AccessCodeTextBox.SelectAll();
        };
    }
}
