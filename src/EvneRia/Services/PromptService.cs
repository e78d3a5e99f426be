/*
 * Static helpers that report to the user: short SolidWorks message boxes, an error dialog that
 * also logs, and a link opener that tries several browsers in turn.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using EvneRia.Forms;
using SolidWorks.Interop.sldworks;

namespace EvneRia.Services
{
    class PromptService
    {

        public static void ShowErrorToUser(ISldWorks App, string errormsg)
        {
            // The second argument selects the message icon, so the error and information helpers
            // differ only in that value.
            App.SendMsgToUser2(errormsg, 4, 2);
        }

        public static void ShowErrorToUser(ISldWorks App, string errormsg, Exception exception)
        {
            errormsg = errormsg + Environment.NewLine + exception.Message;
            App.SendMsgToUser2(errormsg, 4, 2);
        }

        /// <summary>
        /// Surfaces an error to the user: logs it with full detail for support, then shows the
        /// friendly message with a Details drilldown holding the full exception chain.
        /// </summary>
        public static void ShowErrorDialog(string friendlyMessage, Exception exception)
        {
            // The full exception is logged first, so support still has the details after the user
            // closes the dialog.
            LoggerService.Error(friendlyMessage, exception);
            // With a null exception only the friendly text is shown. Otherwise the root-cause
            // message follows a blank line.
            string message = exception != null
                ? friendlyMessage + Environment.NewLine + Environment.NewLine +
                  ExceptionUtil.GetRootCauseMessage(exception)
                : friendlyMessage;
            ErrorDialogForm.Show(message, exception);
        }

        public static void ShowInformationToUser(ISldWorks App, string message)
        {
            App.SendMsgToUser2(message, 2, 2);
        }

        public static void OpenTheLink(string link)
        {
            try
            {
                // If a browser cannot be started, the exception falls through to the next one in
                // the list. Each returned Process is disposed at once, which releases only the
                // handle, not the browser.
                Process.Start("Chrome.exe", link)?.Dispose();
            }
            catch (Exception)
            {
                try
                {
                    Process.Start("Firefox.exe", link)?.Dispose();
                }
                catch (Exception)
                {
                    try
                    {
                        Process.Start("Edge.exe", link)?.Dispose();
                    }
                    catch (Exception)
                    {
                        // The last fallback has no catch, so a failure here reaches the caller.
                        Process.Start("IEXPLORE.exe", link)?.Dispose();
                    }
                }
            }
        }
    }
}
