/*
 * Shows any unhandled UI-thread exception's message in a message box and marks it handled, so the
 * application keeps running instead of terminating.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("Global Exception: " + e.Exception.Message);
            e.Handled = true;
        }
    }
}
