/*
 * Loads and saves the add-in's user settings as a JSON file in a settings folder next to the
 * add-in assembly. OnStartup reads the file into the shared static box_settings and records the
 * folder in settings_path. OnShutdown writes box_settings back to the same file, so OnStartup must
 * run first for settings_path to point there. Every value is stored as a string, so the tolerances
 * round-trip through invariant-culture parsing and formatting.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EvneRia.Models
{
    public class SolidworksApp
    {

        public static string logo_path = "";
        public static string settings_logo_path = "";
        public static string run_analysis_logo_path = "";
        public static string analysis_results_logo_path = "";
        public static string export_logo_path = "";
        public static string run_design_logo_path = "";

        public static string settings_path;
        public static string vertical_axis = "";

        public static DialogSettings box_settings = new DialogSettings();

        public string OnStartup(ISldWorks App)
        {
            try
            {
                Services.LoggerService.Info("SeldeZa Add-in starting up.");
                string assembly_path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Adds a trailing backslash so that appending folder and file names below yields a
                // valid path.
                if (!assembly_path.EndsWith("\\"))
                {
                    assembly_path += "\\";
                }


                string application_settingspath;
                application_settingspath = assembly_path + "SkyCiv_settings\\";
                settings_path = application_settingspath;
                string config_settings_path = application_settingspath + "config.json";
                if (System.IO.File.Exists(config_settings_path))
                {

                    // deserialize the json config into a dynamic object
                    dynamic loaded_config = JsonConvert.DeserializeObject(File.ReadAllText(config_settings_path));
                    // Indexing the dynamic JObject gives null for a missing key, and reading
                    // .Value on that null throws. The throw is caught below, leaving box_settings
                    // only partly filled.
                    box_settings.filename = loaded_config["filename"].Value;
                    box_settings.filepath = loaded_config["filepath"].Value;
                    box_settings.username = loaded_config["username"].Value;
                    box_settings.token_ID = loaded_config["token_ID"].Value;
                    box_settings.vertical_axis = loaded_config["vertical_axis"].Value;

                    // A missing tolerance key falls back to a default string, here 0.05, which is
                    // then parsed like a stored value.
                    dynamic _tmp_node_tol = (loaded_config["node_tol"] != null) ? loaded_config["node_tol"].Value : "0.05";
                    // Invariant culture makes "0.05" parse as 0.05 even on locales that use a
                    // comma as the decimal separator.
                    box_settings.node_tol = double.Parse(_tmp_node_tol, CultureInfo.InvariantCulture);

                    dynamic _tmp_snap_tol = (loaded_config["snap_tol"] != null) ? loaded_config["snap_tol"].Value : "0.01";
                    box_settings.snap_tol = double.Parse(_tmp_snap_tol, CultureInfo.InvariantCulture);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Could not find config file");
                }
                Services.LoggerService.Info("SeldeZa Add-in started successfully.");
            }
            catch (Exception ex)
            {
                // The method returns "Success" even after an exception, so callers cannot detect a
                // failed startup from the return value.
                Services.PromptService.ShowErrorDialog("SeldeZa Add-in failed to start up correctly.", ex);
            }
            return "Success";
        }

        public string OnShutdown(ISldWorks App)
        {
            try
            {
                // The keys mirror the ones OnStartup reads. repair_model is always written as
                // "false" and is never read back into box_settings.
                var config_to_save = new Dictionary<string, string>()
            {
                {"username", box_settings.username},
                {"token_ID", box_settings.token_ID},
                {"filename", box_settings.filename},
                {"filepath", box_settings.filepath},
                {"repair_model", "false"},
                {"vertical_axis", box_settings.vertical_axis},
                {"node_tol", box_settings.node_tol.ToString(CultureInfo.InvariantCulture)},
                {"snap_tol", box_settings.snap_tol.ToString(CultureInfo.InvariantCulture)}
            };
                File.WriteAllText(settings_path + "config.json", JsonConvert.SerializeObject(config_to_save));
                Services.LoggerService.Info("SeldeZa Add-in shut down; settings saved.");
            }
            catch (Exception ex)
            {
                // A failed save is only logged and shows no dialog, so the user is not told the
                // settings were lost.
                Services.LoggerService.Error("Failed to save SeldeZa settings on shutdown.", ex);
            }
            return "Success";
        }
    }
}
