/*
 * Sends a JSON string by HTTP POST to the URL given at construction and returns the raw response
 * text. One static HttpClient is shared by every instance, so connections are reused across
 * clients.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SkyCivAPI.Services
{
    /// <summary>Posts requests to the SkyCiv API.</summary>
    public class SkyCivWebClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _url;

        public SkyCivWebClient(string url)
        {
            _url = url;
        }

        /// <summary>Posts the JSON request and returns the answer; an HTTP error throws.</summary>
        public async Task<string> SendRequest(string json)
        {
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await Http.PostAsync(_url, content).ConfigureAwait(false))
            {
                // The body is read before the status check so that the thrown exception can carry
                // the server's own error text alongside the status code.
                string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"The SkyCiv API answered {(int)response.StatusCode} {response.ReasonPhrase}: {answer}");
                }
                return answer;
            }
        }
    }
}
