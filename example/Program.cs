/*
 * Opens the model file given on the command line as a part, connects the SkyCivAddin to the
 * SldWorks object and runs a window for it. The window shows each command group of the add-in as a
 * labelled row of buttons, and each button calls its group's Click with the command's Id. A
 * half-second timer copies the newest entry of sw.Messages into the window. Closing the window
 * disposes the timer and disconnects the add-in, after which Main returns 0.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvneRia;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xarial.XCad.UI.Commands;

namespace ExampleHost
{
    /// <summary>
    /// Plays SolidWorks' part for the SkyCiv add-in: opens a model file in the SolidWorks stand-in,
    /// loads the add-in, shows its commands as buttons and unloads it when the window closes.
    /// Usage: ExampleHost.exe model.json
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Exactly one argument naming an existing file is accepted; anything else prints the
            // usage and exits with code 2 before any object is created.
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: ExampleHost.exe <model.json>");
                return 2;
            }

            // Visual styles must be enabled before the first form is created to take effect.
            Application.EnableVisualStyles();
            var sw = new SldWorks();
            int errors = 0, warnings = 0;
            // GetFullPath resolves a relative argument against the current directory, so the
            // document gets an absolute path.
            sw.OpenDoc6(Path.GetFullPath(args[0]), (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);

            var addin = new SkyCivAddin();
            // This must come before the HostForm is built, because its constructor reads
            // addin.CommandManager.CommandGroups to make the buttons.
            addin.ConnectToSW(sw, 1);
            // Run blocks until the window closes, so the exit code 0 is returned only after the
            // add-in has been disconnected.
            Application.Run(new HostForm(sw, addin, Path.GetFileName(args[0])));
            return 0;
        }
    }

    internal class HostForm : Form
    {
        public HostForm(SldWorks sw, SkyCivAddin addin, string modelName)
        {
            Text = "SolidWorks (stand-in) - " + modelName;
            ClientSize = new Size(480, 170);

            // The Fill label is added before the Top panel because WinForms docks later-added
            // controls first, so the label fills what the 110-pixel panel leaves.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(8) };
            var message = new Label { Name = "messageLabel", Dock = DockStyle.Fill, Padding = new Padding(8) };
            Controls.Add(message);
            Controls.Add(buttons);

            foreach (IXCommandGroup group in addin.CommandManager.CommandGroups)
            {
                buttons.Controls.Add(new Label { Text = group.Title, Image = group.Icon, ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleRight, Size = new Size(90, 90) });
                foreach (CommandSpec command in group.Commands)
                {
                    var button = new Button
                    {
                        Name = command.Title + "Button",
                        Text = command.Title,
                        Image = command.Icon,
                        TextImageRelation = TextImageRelation.ImageAboveText,
                        Size = new Size(90, 90)
                    };
                    new ToolTip().SetToolTip(button, command.Description);
                    // Each loop iteration has its own group and command variables, so every
                    // handler clicks the command of its own button.
                    button.Click += (s, e) => group.Click(command.Id);
                    buttons.Controls.Add(button);
                }
            }

            // Show the last message the add-in sent to the user
            var timer = new Timer { Interval = 500, Enabled = true };
            // With no messages the label is blank; otherwise it shows only the newest one, re-read
            // every 500 ms.
            timer.Tick += (s, e) => message.Text = sw.Messages.Count == 0 ? "" : "SolidWorks message: " + sw.Messages.Last();
            // The timer is disposed first, so no Tick reads sw.Messages while the add-in is being
            // unloaded.
            FormClosed += (s, e) =>
            {
                timer.Dispose();
                addin.DisconnectFromSW();
            };
        }
    }
}
