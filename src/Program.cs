/*
 * Entry point that sets the TLS protocol and runs the WPF MainWindow, logging any startup
 * exception to a temp file before showing it.
 */
using System;
using System.Windows;

namespace GovPortalsApp
{
    public class Program
    {
        /// <summary>
        /// Replaces the process-wide protocol set with TLS 1.2 only; CheckTimeSync calls it again
        /// before each request.
        /// </summary>
        public static void ConfigureSafeTls()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        [STAThread]
        public static void Main()
        {
            try
            {
                ConfigureSafeTls();
                var app = new Application();
                var window = new MainWindow();
                app.Run(window);
            }
            catch (Exception ex)
            {
                try
                {
                    // Logging is best effort: a failed append is ignored so that the message box
                    // still shows.
                    var errPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Buhly_error.log");
                    System.IO.File.AppendAllText(errPath, $"{DateTime.Now} - EXCEPTION: {ex}\r\n");
                }
                catch { }
                System.Windows.MessageBox.Show("Ошибка запуска Buhly:\n" + ex.Message, "Buhly", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
