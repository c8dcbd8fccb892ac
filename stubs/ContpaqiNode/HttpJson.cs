// Part of the ContpaqiNode stand-in: the JSON-over-HTTP call that its clients share.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ContpaqiNode
{
    internal static class HttpJson
    {
        private static readonly HttpClient _http = new HttpClient();

        // GET sin body, si no POST; una respuesta fallida lanza su código y su contenido
        public static async Task<T> SendAsync<T>(string url, string path, string token, object body, CancellationToken? cancellationToken)
        {
            var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url.TrimEnd('/') + path);
            if (token != null)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body != null)
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            var response = await _http.SendAsync(message, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} ({response.StatusCode}): {text}");
            }
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
