using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// GETs JSON from one service. The last response and its body are kept for the caller to
    /// inspect.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
    #region Subscriptions
        public Action<string> onConsole;

        public Action<string, Exception> onException;
    #endregion

    #region Attributes
        private readonly bool zUseAuthorization;
        private readonly bool zAcceptJson;

        private HttpClient zClient;
        private string zUrl = string.Empty;
        private string zContent;
        private HttpResponseMessage zResponse;
    #endregion

    #region Properties
        public HttpResponseMessage Response
        {
            get { return zResponse; }
        }
    #endregion

    #region Methods
        /// <summary>
        /// The authorization given to Link is sent only with useAuthorization; acceptJson asks
        /// the service for JSON.
        /// </summary>
        public SOLNOTECHttp(bool useAuthorization, bool acceptJson)
        {
            zUseAuthorization = useAuthorization;
            zAcceptJson = acceptJson;
        }

        /// <summary>
        /// Port 0 keeps the port of the URL.
        /// </summary>
        public void Link(string url, int port, string authorization)
        {
            UriBuilder builder = new UriBuilder(url);
            if (port > 0) { builder.Port = port; }
            zUrl = builder.Uri.ToString();
            onConsole?.Invoke($"SOLNOTECHttp.Link({zUrl})");

            zClient?.Dispose();
            zClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };
            if (zAcceptJson) { zClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json")); }
            if (zUseAuthorization) { zClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authorization); }
        }

        /// <summary>
        /// Tries again only while no HTTP answer came; returns the parsed body of a 200 answer,
        /// else default.
        /// </summary>
        public T getJSON<T>(string query, int attempts)
        {
            zResponse = null;
            zContent = null;
            for (int i = 0; i < attempts && zResponse == null; i++)
            {
                try
                {
                    HttpResponseMessage response = zClient.GetAsync(zUrl + query).Result;
                    zContent = response.Content.ReadAsStringAsync().Result;
                    zResponse = response;
                }
                catch (Exception e)
                {
                    onConsole?.Invoke($"SOLNOTECHttp.getJSON() -> Attempt: {i + 1}, Failed: {e.GetBaseException().Message}");
                }
            }

            if (zResponse?.StatusCode != HttpStatusCode.OK) { return default(T); }

            try
            {
                return JsonConvert.DeserializeObject<T>(zContent);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp.getJSON()", e);
            }
            return default(T);
        }

        public string getContentString()
        {
            return zContent;
        }

        public void Dispose()
        {
            zClient?.Dispose();
            zClient = null;
        }
    #endregion
    }
}
