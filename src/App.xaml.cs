/*
 * Keeps an app-wide dark-theme flag and, on startup, installs exception handlers, runs a license
 * validation call and then opens the main window.
 */
using System.Windows;

namespace TelraTia
{
    public partial class App : Application
    {
        public static bool IsDarkTheme { get; private set; } = false;

        public static void SetTheme(bool isDarkTheme) => IsDarkTheme = isDarkTheme;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (s, ex) =>
            {
                // Marking the error handled shows the dialog but keeps the application running
                // instead of letting it terminate.
                ex.Handled = true;
                MessageBox.Show($"Beklenmedik bir hata oluştu:\n\n{ex.Exception.Message}\n\nUygulama çalışmaya devam edecek.",
                    "Melrerex – Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) => ex.SetObserved();
            SafirLicenseCore.SafirLicense.ValidateLicenseAtStartup("TelraTia", "2.6.0");
            new MainWindow().Show();
        }
    }
}
