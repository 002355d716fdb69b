/*
 * Wraps RestSharp to send a GET, POST or PATCH to a full URL and deserialize the response body
 * into T with Newtonsoft.Json. Each call builds and disposes its own RestClient and adds the
 * caller's headers; null headers mean none are added. POST and PATCH also add a JSON body, and a
 * null body is sent as an empty object, {}. OpenFeishuHandle sends all of its Feishu requests
 * through these three methods.
 */
using Newtonsoft.Json;
using RestSharp;
using System.Net;

namespace Zalrevia.Feishu
{
    public class HttpRestSharp
    {
        /// <summary>
        /// get 请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public async Task<T> GetAsync<T>(string url, Dictionary<string, string> headers, Dictionary<string, string> parameters = null)
        {
            using var client = new RestClient(url);
            var request = new RestRequest { Method = Method.Get };
            // Parameters use RestSharp's default parameter type, which on a GET request puts them
            // in the query string.
            if (parameters != null)
            {
                foreach (var item in parameters)
                {
                    request.AddParameter(item.Key, item.Value);
                }
            }
            request.AddHeaders(headers ?? new Dictionary<string, string>());
            var response = await client.ExecuteAsync(request);
            // An exception is thrown only when the status is not OK and the body is empty. A
            // non-OK response that carries a body, such as a JSON error, is deserialized and
            // returned, so callers must check its own code field.
            if (response.StatusCode != HttpStatusCode.OK && string.IsNullOrEmpty(response.Content))
            {
                throw response.ErrorException;
            }
            // When T is dynamic, as in GetSingleFeishuTenantAccessToken, the result is a JSON
            // object whose members are read by name.
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// post 请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public async Task<T> PostAsync<T>(string url, object body = null, Dictionary<string, string> headers = null)
        {
            using var client = new RestClient(url);
            var request = new RestRequest { Method = Method.Post };
            request.AddJsonBody(body ?? new object());
            request.AddHeaders(headers ?? new Dictionary<string, string>());
            var response = await client.ExecuteAsync(request);
            if (response.StatusCode != HttpStatusCode.OK && string.IsNullOrEmpty(response.Content))
            {
                throw response.ErrorException;
            }
            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        /// <summary>
        /// patch 请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public async Task<T> PatchAsync<T>(string url, object body = null, Dictionary<string, string> headers = null)
        {
            using var client = new RestClient(url);
            var request = new RestRequest { Method = Method.Patch };
            request.AddJsonBody(body ?? new object());
            request.AddHeaders(headers ?? new Dictionary<string, string>());
            var response = await client.ExecuteAsync(request);
            if (response.StatusCode != HttpStatusCode.OK && string.IsNullOrEmpty(response.Content))
            {
                throw response.ErrorException;
            }
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
