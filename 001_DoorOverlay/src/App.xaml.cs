/*
 * Starts the app only after the license check passes, showing an activation dialog on failure and
 * exiting with code 2 if it is cancelled or the license stays invalid.
 */
using System.Windows;

namespace DoorOverlay;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var license = ZensalinLicenseGuard.Check();
        if (!license.IsValid)
        {
            var activation = new LicenseActivationWindow(license.ErrorMessage);
            var activated = activation.ShowDialog() == true;
            // Takes the guard's LastResult, so the check below judges the license as it stands
            // after the dialog.
            license = ZensalinLicenseGuard.LastResult;
            if (!activated || !license.IsValid)
            {
                Shutdown(2);
                return;
            }
        }

        var mainWindow = new MainWindow();
        // Set explicitly because WPF would otherwise keep the activation window, created first, as
        // MainWindow.
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
