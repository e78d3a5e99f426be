/*
 * A modal error dialog built entirely in code: a message label, an OK button and, only when an
 * exception is passed, a hidden read-only text box holding ExceptionUtil.GetFullDetails of it. A
 * Details button toggles the box and switches the client height between 150 and 400 pixels. Show
 * is the only way to create the form; it blocks until the dialog closes and then disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvneRia.Services;

namespace EvneRia.Forms
{
    /// <summary>
    /// Modal error dialog: the friendly message, a Details part with the whole exception chain
    /// shown on request, and OK.
    /// </summary>
    public class ErrorDialogForm : Form
    {
        /// <summary>
        /// Height of the client area without details, just enough to fit the message and the row of
        /// buttons at y 110–138.
        /// </summary>
        private const int CollapsedHeight = 150;
        /// <summary>
        /// Height with details shown. The text box starts at y 150 and is 400 − 162 = 238 high, so
        /// it ends at 388, leaving a 12-pixel bottom margin that matches the side margins.
        /// </summary>
        private const int ExpandedHeight = 400;

        /// <summary>
        /// Private, so the dialog can only be shown through Show.
        /// </summary>
        private ErrorDialogForm(string message, Exception exception)
        {
            Text = "SkyCiv";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Width 520 leaves 12-pixel margins on both sides: the label spans 12 to 508 and the
            // OK button 428 to 508.
            ClientSize = new Size(520, CollapsedHeight);

            var messageLabel = new Label
            {
                Name = "messageLabel",
                Text = message,
                Bounds = new Rectangle(12, 12, 496, 90),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            var okButton = new Button
            {
                Name = "okButton",
                Text = "OK",
                DialogResult = DialogResult.OK,
                Bounds = new Rectangle(428, 110, 80, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Controls.Add(messageLabel);
            Controls.Add(okButton);
            // With AcceptButton set, Enter presses OK; its DialogResult closes the modal dialog
            // without a click handler.
            AcceptButton = okButton;

            // A null exception gives a dialog with only the message and OK.
            if (exception != null)
            {
                var detailsTextBox = new TextBox
                {
                    Name = "detailsTextBox",
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Text = ExceptionUtil.GetFullDetails(exception),
                    Bounds = new Rectangle(12, 150, 496, ExpandedHeight - 162),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    Visible = false
                };
                var detailsButton = new Button
                {
                    Name = "detailsButton",
                    Text = "Details >>",
                    Bounds = new Rectangle(12, 110, 100, 28),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left
                };
                // Each click flips the visibility and keeps the button's arrows and the form
                // height in step with it.
                detailsButton.Click += (s, e) =>
                {
                    detailsTextBox.Visible = !detailsTextBox.Visible;
                    detailsButton.Text = detailsTextBox.Visible ? "Details <<" : "Details >>";
                    ClientSize = new Size(ClientSize.Width, detailsTextBox.Visible ? ExpandedHeight : CollapsedHeight);
                    // Set once the form is expanded, so the bottom-anchored box keeps its margin inside it
                    if (detailsTextBox.Visible) detailsTextBox.Height = ExpandedHeight - 162;
                };
                Controls.Add(detailsTextBox);
                Controls.Add(detailsButton);
            }
        }

        /// <summary>Shows the message and the exception's details, and waits for OK.</summary>
        public static void Show(string message, Exception exception)
        {
            // ShowDialog does not dispose the form when it closes, so the using block releases it
            // once OK or the close box ends the dialog.
            using (var form = new ErrorDialogForm(message, exception))
            {
                form.ShowDialog();
            }
        }
    }
}
