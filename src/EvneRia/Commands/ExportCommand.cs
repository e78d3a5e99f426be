/*
 * Exports the active part to SkyCiv in one request. GenerateModelService builds the model, and the
 * user settings in SolidworksApp.box_settings supply the credentials, file name and path. The
 * request runs three API functions in order: start a session, set the model, save it as a file.
 * The URL comes from SKYCIV_API_URL when it is set, else from ApiConstant.ApiUrl. On success the
 * saved file's link is opened or shown. Otherwise the request is written redacted to a log file
 * and an error dialog explains the failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvneRia.Models;
using EvneRia.Services;
using Newtonsoft.Json.Linq;
using SkyCivAPI;
using SkyCivAPI.Constant.Constant;
using SkyCivAPI.Models;
using SkyCivAPI.Services;
using SolidWorks.Interop.sldworks;

namespace EvneRia.Commands
{
    public class ExportCommand : BaseCommand
    {
        /// <summary>
        /// Turns the active part into a SkyCiv model and sends it to the SkyCiv API, which saves it
        /// as a file; opens the returned link, or on failure saves the request and shows why.
        /// </summary>
        public async Task ExportModelToSkyCiv(SldWorks App)
        {
            // A null model ends the export quietly, with no request sent.
            SkyCivModelObject model = new GenerateModelService().GenerateModelV2(App);
            if (model == null) return; // the user chose not to continue

            DialogSettings settings = SolidworksApp.box_settings;
            // The function order matters: the session must be started before the model is set, and
            // the model set before the file is saved.
            var request = new JObject
            {
                ["auth"] = new JObject { ["username"] = settings.username, ["key"] = settings.token_ID },
                ["functions"] = new JArray
                {
                    new JObject { ["function"] = "S3D.session.start", ["arguments"] = new JObject { ["keep_open"] = false } },
                    new JObject { ["function"] = "S3D.model.set", ["arguments"] = new JObject { ["s3d_model"] = JObject.FromObject(model) } },
                    new JObject { ["function"] = "S3D.file.save", ["arguments"] = new JObject { ["name"] = settings.filename, ["path"] = settings.filepath } }
                }
            };
            string requestJson = request.ToString();

            // A blank or whitespace-only variable counts as unset.
            string url = Environment.GetEnvironmentVariable("SKYCIV_API_URL");
            if (string.IsNullOrWhiteSpace(url)) url = ApiConstant.ApiUrl;

            // After the try block, response is set when an answer was parsed and error is set when
            // sending or parsing threw. Both can be null if the body parses to nothing.
            ApiResponse response = null;
            Exception error = null;
            try
            {
                string answer = await new SkyCivWebClient(url).SendRequest(requestJson);
                response = ApiResponse.Parse(answer);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // A parsed answer whose top-level status is not 0 counts as a failure, just like an
            // exception.
            if (response != null && response.IsSuccess)
            {
                ApiResult saved = response.Functions.LastOrDefault(f => f.Function == "S3D.file.save");
                // The link is the data of the last "S3D.file.save" result, falling back to the
                // top-level data. It can end up null, which the check below handles.
                string link = (saved?.Data ?? response.Response.Data)?.ToString();
                LoggerService.Info($"Model sent to SkyCiv: {model.Nodes.Count} nodes, {model.Members.Count} members, {model.Plates.Count} plates; {link}");
                // The browser is opened only when the user asked for it and a link exists;
                // otherwise the link, possibly empty, is shown as information.
                if (settings.launch_skyciv && !string.IsNullOrEmpty(link))
                {
                    PromptService.OpenTheLink(link);
                }
                else
                {
                    PromptService.ShowInformationToUser(App, "The model was sent to SkyCiv: " + link);
                }
                return;
            }

            // Reason priority: the API's message, then the exception's message, then a fixed text.
            // For example, a network failure has no response, so its exception message is used.
            string reason = response?.Response?.Msg ?? error?.Message ?? "The SkyCiv API gave no answer.";
            // The millisecond timestamp keeps file names of quick retries apart. A null savedTo
            // means the file could not be written.
            string savedTo = LoggerService.SavePayload($"request-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json", JsonRedactor.RedactAndFormat(requestJson));
            // When the API answered with a failure, error is null, so the dialog shows the message
            // without a Details part.
            PromptService.ShowErrorDialog(
                $"The model could not be exported to SkyCiv: {reason}" + Environment.NewLine +
                $"The request was saved to {savedTo ?? "(could not be saved)"}.",
                error);
        }
    }
}
