/*
 * Tests the settings form, the error dialog and the day log. The settings form is opened through
 * DialogBoxCommand after a known config.json has been written, and its fields and buttons are
 * found by control name. Each result is checked in both the static SolidworksApp.box_settings and
 * the file. Modal message boxes and the error dialog are answered by a DialogWatcher, which must
 * exist before the click that raises them.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using EvneRia.Commands;
using EvneRia.Forms;
using EvneRia.Models;
using EvneRia.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvneRia.Tests
{
    /// <summary>The Settings command and form (job 3), the error dialog (job 5) and the log (job 6).</summary>
    public class SettingsAndErrorTests
    {
        private static SettingsForm OpenSettings()
        {
            // File.WriteAllText does not create folders, so the settings directory is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(Models.SettingsFile));
            // Writes the tolerances as strings with a point, so the form has to parse them.
            File.WriteAllText(Models.SettingsFile, new JObject
            {
                ["username"] = "form-user", ["token_ID"] = "form-key", ["filename"] = "Form Project", ["filepath"] = "/Forms/",
                ["vertical_axis"] = "Y", ["node_tol"] = "0.04", ["snap_tol"] = "0.02"
            }.ToString());
            new DialogBoxCommand().Execute(Models.Open());
            // OpenForms lists forms in opening order, so Last takes the newest SettingsForm.
            return Application.OpenForms.OfType<SettingsForm>().Last();
        }

        /// <summary>
        /// Searching all children finds fields inside nested containers, and Single throws if a
        /// name is missing or repeated.
        /// </summary>
        private static TextBox Field(Form form, string name) => (TextBox)form.Controls.Find(name, true).Single();

        private static void Click(Form form, string name) => ((Button)form.Controls.Find(name, true).Single()).PerformClick();

        [Fact]
        public void Settings_command_shows_the_saved_values_and_saves_a_change()
        {
            SettingsForm form = OpenSettings();
            Assert.True(form.Visible);
            Assert.Equal("form-user", Field(form, "usernameTextBox").Text);
            Assert.Equal("form-key", Field(form, "tokenTextBox").Text);
            Assert.Equal("/Forms/", Field(form, "filepathTextBox").Text);
            // Parsing the text instead of comparing strings allows any formatting of 0.04.
            Assert.Equal(0.04, double.Parse(Field(form, "nodeTolTextBox").Text));

            Field(form, "filenameTextBox").Text = "Changed Project";
            Field(form, "snapTolTextBox").Text = "0.03";
            // Save hides the form, stores the values in box_settings and rewrites config.json; the
            // snap tolerance "0.03" becomes 0.03.
            Click(form, "saveButton");

            Assert.False(form.Visible);
            Assert.Equal("Changed Project", SolidworksApp.box_settings.filename);
            Assert.Equal(0.03, SolidworksApp.box_settings.snap_tol);
            Assert.Equal("Changed Project", (string)JObject.Parse(File.ReadAllText(Models.SettingsFile))["filename"]);
        }

        [Fact]
        public void Settings_refuses_a_tolerance_that_is_not_a_number_and_cancel_changes_nothing()
        {
            SettingsForm form = OpenSettings();
            Field(form, "usernameTextBox").Text = "not-saved";
            Field(form, "nodeTolTextBox").Text = "abc";

            // The message box is modal and blocks PerformClick until the watcher answers it.
            using (var dialogs = new DialogWatcher())
            {
                Click(form, "saveButton");
                Assert.Contains("Node tolerance must be a number", dialogs.All);
            }
            // The form stays open and even the valid username change is not stored, so the check
            // runs before any field is saved.
            Assert.True(form.Visible);
            Assert.Equal(0.04, SolidworksApp.box_settings.node_tol);
            Assert.Equal("form-user", SolidworksApp.box_settings.username);

            // Cancel hides the form without keeping "not-saved".
            Click(form, "cancelButton");
            Assert.False(form.Visible);
            Assert.Equal("form-user", SolidworksApp.box_settings.username);
        }

        [Fact]
        public void Settings_are_read_and_written_alike_where_the_decimal_separator_is_a_comma()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                SettingsForm form = OpenSettings();
                // Under de-DE the file's "0.04" must still read as 0.04.
                Assert.Equal(0.04, SolidworksApp.box_settings.node_tol);
                Click(form, "saveButton");
                // Saving under de-DE still writes a point, not "0,02".
                Assert.Equal("0.02", (string)JObject.Parse(File.ReadAllText(Models.SettingsFile))["snap_tol"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Error_dialog_shows_the_message_and_the_whole_exception_chain_and_logs_it()
        {
            Exception error;
            try
            {
                // Builds a chain of three exceptions, AggregateException to ApplicationException
                // to InvalidOperationException, to check that every level is shown.
                try { throw new InvalidOperationException("inner cause"); }
                catch (Exception inner) { throw new ApplicationException("outer failure", inner); }
            }
            catch (Exception ex) { error = new AggregateException(ex); }

            Rectangle details = Rectangle.Empty, client = Rectangle.Empty;
            // The details, once opened, lie inside the dialog
            using (var dialogs = new DialogWatcher { Inspect = form => { details = form.Controls["detailsTextBox"].Bounds; client = form.ClientRectangle; } })
            {
                PromptService.ShowErrorDialog("Friendly message.", error);
                // The details text box, once opened, must fit inside the dialog's client area.
                Assert.True(client.Contains(details), $"{details} lies outside {client}");
                string shown = dialogs.All;
                // Carriage returns are removed so line endings don't matter; the friendly message
                // is followed by a blank line and the innermost cause.
                Assert.Contains("Friendly message.\n\ninner cause", shown.Replace("\r", ""));
                Assert.Contains("System.AggregateException", shown);
                Assert.Contains("System.InvalidOperationException: inner cause", shown);
                Assert.Contains("System.ApplicationException: outer failure", shown);
            }

            // The log file is named after today's date, in the form log-yyyy-MM-dd.txt.
            string log = File.ReadAllText(Path.Combine(LoggerService.LogDirectory, $"log-{DateTime.Now:yyyy-MM-dd}.txt"));
            Assert.Contains("[ERROR] Friendly message.", log);
            Assert.Contains("inner cause", log);
        }

        [Fact]
        public void Log_appends_to_the_day_file_and_prunes_files_older_than_two_weeks()
        {
            Directory.CreateDirectory(LoggerService.LogDirectory);
            // Both names carry the same old year, so only the last write time can separate them:
            // 15 days is past the two-week limit and 13 days is not.
            string old = Path.Combine(LoggerService.LogDirectory, "log-2000-01-01.txt");
            string recent = Path.Combine(LoggerService.LogDirectory, "log-2000-01-02.txt");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));
            // Pruning runs on the first write of a session: start a new one
            typeof(LoggerService).GetField("_logsPruned", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);

            // A Guid makes the line unique, so Contains cannot match a line written earlier the
            // same day.
            string line = "log line " + Guid.NewGuid();
            LoggerService.Info(line);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.Contains("[INFO] " + line, File.ReadAllText(Path.Combine(LoggerService.LogDirectory, $"log-{DateTime.Now:yyyy-MM-dd}.txt")));
            // The kept file is deleted so it does not remain in the log directory.
            File.Delete(recent);
        }
    }
}
