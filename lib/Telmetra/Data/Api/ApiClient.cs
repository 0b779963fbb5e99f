using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Telmetra.Data.Api
{
    /// <summary>
    /// JSON over HTTP to ApiConfig.ServerUrl; with a token, every call sends Authorization: Bearer.
    /// An error answer is read like any other, so its Status, Error and ErrorMessage reach the caller.
    /// </summary>
    public abstract class ApiClient
    {
        static readonly HttpClient s_Http = new HttpClient();
        readonly string m_Token;

        protected ApiClient(string token)
        {
            m_Token = token;
        }

        protected Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, new Uri(new Uri(ApiConfig.ServerUrl), path));
            if (m_Token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", m_Token);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return s_Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        protected async Task<T> CallAsync<T>(HttpMethod method, string path, object body = null)
        {
            using (var response = await SendAsync(method, path, body).ConfigureAwait(false))
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
