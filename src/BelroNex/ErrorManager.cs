/*
 * Routes errors through a replaceable ErrorAction, which by default shows the full exception text
 * in a message box.
 */
using System;
using System.Windows.Forms;

namespace BelroNex
{
    public static class ErrorManager
    {
        public static Action<Exception> ErrorAction { get; set; } = (ex) =>
        {
            MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        public static void ShowError(Exception ex)
        {
            ErrorAction(ex);
        }
    }
}
