/*
 * Code-behind for a dialog that shows a reason text and activates a licence key. The window closes
 * with true only when ZensalinLicenseGuard.LastResult is valid after activation; Cancel closes it
 * with false.
 */
using System.Windows;

namespace DoorOverlay;

public partial class LicenseActivationWindow : Window
{
    public LicenseActivationWindow(string reason)
    {
        InitializeComponent();
        MessageText.Text = reason;
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Trim drops stray whitespace from a pasted key. The outcome is read from LastResult, not
        // from the return value.
        ZensalinLicenseGuard.Activate(KeyBox.Text.Trim());
        // Nur ein jetzt gültiges Ergebnis schließt mit true
        if (ZensalinLicenseGuard.LastResult.IsValid)
            DialogResult = true;
        else
            MessageText.Text = ZensalinLicenseGuard.LastResult.ErrorMessage;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
