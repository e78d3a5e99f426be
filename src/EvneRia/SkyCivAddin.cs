/*
 * Registers a SolidWorks add-in with COM under a fixed GUID, built on the xCAD SwAddInEx base. The
 * static constructor sends unhandled and unobserved task exceptions to LoggerService when the
 * assembly loads. On connect it adds a "SkyCiv" command group with Export and Settings buttons,
 * then runs SolidworksApp startup against the live SldWorks instance. Clicks are routed to
 * ExportCommand, which is awaited, or to DialogBoxCommand, and any failure is shown in an error
 * dialog.
 */
using EvneRia.Commands;
using EvneRia.Resources.Graphics;
using EvneRia.Models;
using EvneRia.Services;
using SolidWorks.Interop.sldworks;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xarial.XCad;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Enums;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI.Commands;
using Xarial.XCad.UI.Commands.Attributes;

namespace EvneRia
{
    [ComVisible(true)]
    [Guid("480D3F2E-2795-4464-ADCD-F7CDA41DC86A")]
    public class SkyCivAddin : SwAddInEx
    {
        static SkyCivAddin()
        {
            // The handlers are attached in the static constructor, so they are hooked once per
            // AppDomain however many times the add-in connects.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LoggerService.Error("Unhandled exception in SkyCiv Add-in.", e.ExceptionObject as Exception);

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LoggerService.Error("Unobserved task exception in SkyCiv Add-in.", e.Exception);
                // Marking the exception as observed stops the task scheduler from escalating it
                // after it has been logged.
                e.SetObserved();
            };

            LoggerService.Info("SkyCiv Add-in assembly loaded.");
        }

        #region UI Definition

        [Title("SkyCiv")]
        [Description("SkyCiv commands")]
        [Icon(typeof(Resources.Graphics.Resources), nameof(Resources.Graphics.Resources.logo))]
        [CommandGroupInfo(0)]
        private enum Commands_e
        {
            [Title("Export")]
            [Description("Exports the Model to SkyCiv")]
            [Icon(typeof(Resources.Graphics.Resources), nameof(Resources.Graphics.Resources.export))]
            Export,

            [Title("Settings")]
            [Description("Settings for SkyCiv")]
            [Icon(typeof(Resources.Graphics.Resources), nameof(Resources.Graphics.Resources.settings))]
            Settings
        }

        #endregion

        /// <summary>
        /// The SolidWorks interop object is read from Application on each access.
        /// </summary>
        private SldWorks SwApp => (SldWorks)Application.Sw;

        public override void OnConnect()
        {
            // The command group is registered before startup runs, so the buttons still appear if
            // startup throws.
            CommandManager.AddCommandGroup<Commands_e>().CommandClick += OnButtonClick;

            try
            {
                SolidworksApp solidworksApp = new SolidworksApp();
                solidworksApp.OnStartup(SwApp);
            }
            catch (Exception ex)
            {
                // A startup failure is shown to the user rather than thrown back to SolidWorks.
                PromptService.ShowErrorDialog("Error starting up the SkyCiv Add-in.", ex);
            }
        }

        public override void OnDisconnect()
        {
            // Shutdown runs on a new SolidworksApp instance, not the one created in OnConnect, and
            // it runs before the base disconnect.
            SolidworksApp solidworksApp = new SolidworksApp();
            solidworksApp.OnShutdown(SwApp);

            base.OnDisconnect();
        }

        /// <summary>
        /// Because this handler is async void, the try/catch is the only place that can catch
        /// exceptions from the awaited export.
        /// </summary>
        private async void OnButtonClick(Commands_e command)
        {
            try
            {
                switch (command)
                {
                    case Commands_e.Export:
                        var exportCommand = new ExportCommand();
                        await exportCommand.ExportModelToSkyCiv(SwApp);
                        break;

                    case Commands_e.Settings:
                        var settingsCommand = new DialogBoxCommand();
                        settingsCommand.Execute(SwApp);
                        break;
                }
            }
            catch (Exception ex)
            {
                PromptService.ShowErrorDialog($"SkyCiv '{command}' command failed.", ex);
            }
        }
    }
}
