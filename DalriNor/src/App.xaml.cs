/*
 * Logs exceptions that escape the WPF dispatcher to the shared trace at error level, through the
 * handler that the private constructor attaches.
 */
using System;
using System.Windows;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Leaves e.Handled unset, so WPF still treats the exception as unhandled after it is
            // logged.
            Trace.Instance.AddTraceLine("App_DispatcherUnhandledException " + e.ToString() + " msg: " + e.Exception.Message + " Sender: " + sender.ToString(), TraceLevel.ERROR);
        }
    }
}
