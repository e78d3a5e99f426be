/*
 * Drives SkyCivAddin through ConnectToSW and DisconnectFromSW the way the host does. The tests
 * check the command group it registers and the settings it reads from and writes to
 * Models.SettingsFile. All tests share that file and the static SolidworksApp.box_settings, so
 * each one writes or deletes the file before connecting to set its own starting state.
 */
using System.IO;
using System.Linq;
using EvneRia.Models;
using Newtonsoft.Json.Linq;
using Xarial.XCad.UI.Commands;
using Xunit;

namespace EvneRia.Tests
{
    /// <summary>Loading and unloading the add-in, as SolidWorks does (jobs 1 and 4).</summary>
    public class AddinTests
    {
        /// <summary>
        /// Writes a complete settings file for the given username. The tolerances are written as
        /// strings, and the connect test checks that snap_tol comes back as the number 0.005.
        /// </summary>
        private static void WriteSettings(string username)
        {
            // Creates the folder first, so WriteAllText does not fail when the settings directory
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Models.SettingsFile));
            File.WriteAllText(Models.SettingsFile, new JObject
            {
                ["username"] = username, ["token_ID"] = "key-1", ["filename"] = "Frame", ["filepath"] = "/Tests/",
                ["vertical_axis"] = "Z", ["node_tol"] = "0.02", ["snap_tol"] = "0.005"
            }.ToString());
        }

        [Fact]
        public void Connecting_registers_the_commands_and_reads_the_settings()
        {
            WriteSettings("connect-user");
            var addin = new SkyCivAddin();

            Assert.True(addin.ConnectToSW(Models.Open(), 1));

            // Assert.Single also fails if connecting registered more than one group.
            IXCommandGroup group = Assert.Single(addin.CommandManager.CommandGroups);
            Assert.Equal("SkyCiv", group.Title);
            Assert.Equal(new[] { "Export", "Settings" }, group.Commands.Select(c => c.Title));
            Assert.All(group.Commands, c => Assert.NotNull(c.Icon));
            Assert.Equal("Exports the Model to SkyCiv", group.Commands[0].Description);
            // The values land in the static box_settings, the same object ExportTests sets
            // directly before exporting.
            Assert.Equal("connect-user", SolidworksApp.box_settings.username);
            Assert.Equal("Z", SolidworksApp.box_settings.vertical_axis);
            Assert.Equal(0.005, SolidworksApp.box_settings.snap_tol);
        }

        [Fact]
        public void Connecting_without_a_settings_file_says_so_and_still_connects()
        {
            // Deleting the file sends the add-in down its missing-config path. File.Delete does
            // nothing if the file is already gone.
            File.Delete(Models.SettingsFile);
            var addin = new SkyCivAddin();

            using (var dialogs = new DialogWatcher())
            {
                Assert.True(addin.ConnectToSW(Models.Open(), 1));
                Assert.Contains("Could not find config file", dialogs.All);
            }
            // Both commands are still registered after the missing-file message.
            Assert.Equal(2, addin.CommandManager.CommandGroups.Single().Commands.Count);
        }

        [Fact]
        public void Disconnecting_writes_the_settings_back()
        {
            WriteSettings("disconnect-user");
            var addin = new SkyCivAddin();
            addin.ConnectToSW(Models.Open(), 1);
            // Changing the static settings after connecting shows that disconnecting writes the
            // in-memory values, not the file's old ones, while username, left untouched, must
            // round-trip.
            SolidworksApp.box_settings.filename = "Renamed";
            SolidworksApp.box_settings.node_tol = 0.25;

            addin.DisconnectFromSW();

            JObject saved = JObject.Parse(File.ReadAllText(Models.SettingsFile));
            Assert.Equal("disconnect-user", (string)saved["username"]);
            Assert.Equal("Renamed", (string)saved["filename"]);
            // node_tol is saved as a string, so it is parsed back before comparing with 0.25.
            Assert.Equal(0.25, double.Parse((string)saved["node_tol"]));
        }
    }
}
