/*
 * Shows modal warning, error and information message boxes through the Windows Forms MessageBox.
 * Each kind has two overloads. One shows the box at once under the full utility caption. The other
 * takes a WPF window, shows the box through that window's Dispatcher under a shorter caption, and
 * keeps the window on top while the box is open. If that window is null, no box is shown.
 */
using System.Windows;
using System.Windows.Threading;

namespace JaldeVex.ITAnalytics.CubeExtensionUtility
{
    internal class MsgBox
    {
        /// <summary>
        /// Matches the MessageBox.Show overload that takes message, caption, buttons and icon, so
        /// Dispatcher.Invoke can call it with those four values packed in an object array in the
        /// same order.
        /// </summary>
        private delegate System.Windows.Forms.DialogResult MsgBoxDelegate(string msg, string title, System.Windows.Forms.MessageBoxButtons button, System.Windows.Forms.MessageBoxIcon icon);
        private delegate MessageBoxResult WPFMsgBoxDelegate(string msg, string title, MessageBoxButton button, MessageBoxImage icon);

        #region Warnings

        public static void AddWarn(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "IT Analytics Cube Extension Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// When parentWindow is null the method returns without showing anything, so the warning is
        /// silently dropped.
        /// </summary>
        public static void AddWarn(Window parentWindow, string msg)
        {
            if (parentWindow != null)
            {
                // Dispatcher.Invoke is synchronous and the box is modal, so Topmost stays true
                // until the user closes the box and is only then reset.
                parentWindow.Topmost = true;
                // Send is the highest dispatcher priority, so the box is shown ahead of any work
                // already queued on that window's thread.
                parentWindow.Dispatcher.Invoke(new MsgBoxDelegate(System.Windows.Forms.MessageBox.Show), DispatcherPriority.Send,
                    new object[] { msg, "IT Analytics", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation });
                parentWindow.Topmost = false;
            }
        }

        #endregion

        #region Errors

        public static void AddError(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "IT Analytics Cube Extension Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Same flow as the window overload of AddWarn, but with the Hand icon.
        /// </summary>
        public static void AddError(Window parentWindow, string msg)
        {
            if (parentWindow != null)
            {
                parentWindow.Topmost = true;
                parentWindow.Dispatcher.Invoke(new MsgBoxDelegate(System.Windows.Forms.MessageBox.Show), DispatcherPriority.Send,
                    new object[] { msg, "IT Analytics", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand });
                parentWindow.Topmost = false;
            }
        }

        #endregion

        #region Info

        public static void AddInfo(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "IT Analytics Cube Extension Utility", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Same flow as the window overload of AddWarn, but with the Asterisk icon.
        /// </summary>
        public static void AddInfo(Window parentWindow, string msg)
        {
            if (parentWindow != null)
            {
                parentWindow.Topmost = true;
                parentWindow.Dispatcher.Invoke(new MsgBoxDelegate(System.Windows.Forms.MessageBox.Show), DispatcherPriority.Send,
                    new object[] { msg, "IT Analytics", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk });
                parentWindow.Topmost = false;
            }
        }

        #endregion

    } //EoC
}
