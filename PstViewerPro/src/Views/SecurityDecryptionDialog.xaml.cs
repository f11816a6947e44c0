using System.Windows;
using System.Windows.Controls;
using PstViewer.ViewModels;

namespace PstViewer.Views;

/// <summary>
/// Window for SecurityDecryptionViewModel: S/MIME certificate or PGP keys, decrypt, verify. The two
/// PasswordBoxes cannot bind, so their handlers copy the secret into the view model.
/// </summary>
public partial class SecurityDecryptionDialog : Window
{
    public SecurityDecryptionDialog()
    {
        InitializeComponent();
    }

    private void PfxPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SecurityDecryptionViewModel vm) vm.PfxPassword = ((PasswordBox)sender).Password;
    }

    private void PgpPassphrase_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is SecurityDecryptionViewModel vm) vm.PgpPassphrase = ((PasswordBox)sender).Password;
    }
}
