/*
 * Reads saved SkyCiv settings from a config.json beside the add-in assembly into the shared
 * SolidworksApp.box_settings, then opens the settings form. The form opens even if loading fails,
 * because any error is shown in a dialog first.
 */
using Newtonsoft.Json;
using SkyCivAPI;
using EvneRia.Forms;
using EvneRia.Models;
using SolidWorks.Interop.sldworks;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace EvneRia.Commands
{
    public class DialogBoxCommand : BaseCommand
    {
        public String Execute(ISldWorks App)
        {
            SettingsForm form;
            try
            {
                /* CONFIGURING THE API CORE SETTINGS */
                // Obtain the add-in folder path
                string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The trailing backslash lets the folder name be appended directly.
                if (!executingPath.EndsWith("\\")) executingPath += "\\";
                SolidworksApp.settings_path = executingPath + "SkyCiv_settings\\";
                string config_file = SolidworksApp.settings_path + "config.json";

                if (File.Exists(config_file))
                {
                    // If one of the first five keys is missing, reading .Value on null throws. The
                    // fields already assigned keep their new values.
                    dynamic json = JsonConvert.DeserializeObject<dynamic>(File.ReadAllText(config_file));
                    SolidworksApp.box_settings.filename = json["filename"].Value;
                    SolidworksApp.box_settings.filepath = json["filepath"].Value;
                    SolidworksApp.box_settings.username = json["username"].Value;
                    SolidworksApp.box_settings.token_ID = json["token_ID"].Value;
                    SolidworksApp.box_settings.vertical_axis = json["vertical_axis"].Value;
                    // A missing tolerance falls back to "0.05". The invariant culture parses it as
                    // 0.05 even where the locale uses decimal commas.
                    dynamic node_tol = json["node_tol"] != null ? json["node_tol"].Value : "0.05";
                    SolidworksApp.box_settings.node_tol = double.Parse(node_tol, CultureInfo.InvariantCulture);
                    dynamic snap_tol = json["snap_tol"] != null ? json["snap_tol"].Value : "0.01";
                    SolidworksApp.box_settings.snap_tol = double.Parse(snap_tol, CultureInfo.InvariantCulture);
                }
            } catch (Exception ex)
            {
                // Execution continues after this, so the form is still shown.
                Services.PromptService.ShowErrorDialog("Could not open SkyCiv Settings.", ex);
            }

            form = new SettingsForm();
            form.Show();
            return "Success";
        }
    }
}
