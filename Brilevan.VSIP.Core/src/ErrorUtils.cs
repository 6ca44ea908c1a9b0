/*
 * Shows a message box titled from resources, holding the given text, a blank line and the
 * exception's Source, then returns null so string-returning callers can return that result
 * directly.
 */
namespace Brilevan.VSIP.Core
{
    using System;
    using System.Windows.Forms;

    public class ErrorUtils
    {
        public static string ShowError(Exception e)
        {
            return ShowError(e, "");
        }

        public static string ShowError(Exception e, String message)
        {
            MessageBox.Show(
                    message + Environment.NewLine + Environment.NewLine + e.Source,
                    Resources.Brilevan);

            return null;
        }
    }
}
