/*
 * One place for the library's REST calls (RestSharp): a client on the given base URL, the
 * resource relative to it, the product's User-Agent and a 30-second limit. CallApi returns the
 * whole response (a JSON body is sent when given); CallApi<T> returns the deserialized body of a
 * successful answer, null for any other status, and throws the transport error when there was no
 * answer at all; CallApiAsync<T> returns the whole typed response.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RestSharp;
using Services.Definitions;

namespace Services.Utils
{
    public static class RestUtil
    {
        private const int TimeoutMs = 30000;

        public static IRestResponse CallApi(string baseUrl, string resource, Method method,
            IDictionary<string, string> headers = null, IDictionary<string, string> queryParameters = null,
            IDictionary<string, string> urlSegments = null, string jsonBody = null)
        {
            IRestRequest request = Request(resource, method);
            if (headers != null) foreach (var h in headers) request.AddHeader(h.Key, h.Value ?? "");
            if (queryParameters != null) foreach (var q in queryParameters) request.AddQueryParameter(q.Key, q.Value ?? "");
            if (urlSegments != null) foreach (var s in urlSegments) request.AddUrlSegment(s.Key, s.Value ?? "");
            if (jsonBody != null) request.AddParameter("application/json", jsonBody, ParameterType.RequestBody);
            return Client(baseUrl).Execute(request);
        }

        public static T CallApi<T>(string baseUrl, string resource, Method method) where T : new()
        {
            IRestResponse<T> response = Client(baseUrl).Execute<T>(Request(resource, method));
            // No status at all means the request never got an answer: that is an error, not "no data".
            if (response.ResponseStatus != ResponseStatus.Completed && response.ErrorException != null)
                throw response.ErrorException;
            return response.IsSuccessful ? response.Data : default(T);
        }

        public static Task<IRestResponse<T>> CallApiAsync<T>(string baseUrl, string resource, Method method) where T : new()
        {
            return Client(baseUrl).ExecuteAsync<T>(Request(resource, method));
        }

        private static RestClient Client(string baseUrl)
        {
            // Adds TLS 1.2 to the protocols already enabled for the process; a failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
            return new RestClient(baseUrl) { UserAgent = Constants.UserAgent, Timeout = TimeoutMs };
        }

        private static IRestRequest Request(string resource, Method method)
        {
            return new RestRequest(resource, method);
        }
    }
}
