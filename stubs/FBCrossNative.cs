// Stand-in for the device's platform plugin: carries out FBCross's requests with HttpClient and answers through Unity's message.
using System;
using System.Net.Http;
using UnityEngine;

namespace FBC.Core
{
    /// <summary>
    /// Each call works synchronously and answers GameObject.Find(gameObjectName) with the message
    /// "status|callBackKey|text": status 1 for a 2xx answer, else 0; text is the body as it is when
    /// it is text or JSON, else the body in Base64. Where FBCROSS_FACEBOOK_URL is set, Facebook's
    /// URLs go to that address.
    /// </summary>
    public static class FBCrossNative
    {
        static readonly string[] facebookUrls = { "https://graph.facebook.com/", "https://m.facebook.com/" };

        public static void RequestGet(string url, int timeOut, string gameObjectName, string callBackFunction, string callBackKey)
        {
            Send(new HttpRequestMessage(HttpMethod.Get, Redirect(url)), timeOut, true, gameObjectName, callBackFunction, callBackKey);
        }

        /// <summary>
        /// An empty POST, or multipart/form-data with byteData as the file field "source".
        /// </summary>
        public static void RequestPost(string url, byte[] byteData, int timeOut, string gameObjectName, string callBackFunction, string callBackKey)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Redirect(url));
            if (byteData != null)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(byteData), "source", "source");
                request.Content = form;
            }
            Send(request, timeOut, true, gameObjectName, callBackFunction, callBackKey);
        }

        /// <summary>
        /// Plays the web view: loads the URL without following redirects and reports the redirect's
        /// Location with status 1; with no redirect, status 0 and the page.
        /// </summary>
        public static void ShowDialog(string url, string gameObjectName, string callBackFunction, string callBackKey)
        {
            // A web view has no timeout of its own: HttpClient's default, 100 seconds.
            Send(new HttpRequestMessage(HttpMethod.Get, Redirect(url)), 100, false, gameObjectName, callBackFunction, callBackKey);
        }

        static void Send(HttpRequestMessage request, int timeOut, bool followRedirects, string gameObjectName, string callBackFunction, string callBackKey)
        {
            int status = 0;
            string text;
            try
            {
                using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = followRedirects }))
                {
                    client.Timeout = TimeSpan.FromSeconds(timeOut);
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        if (!followRedirects && response.Headers.Location != null)
                        {
                            status = 1;
                            text = response.Headers.Location.OriginalString;
                        }
                        else
                        {
                            status = response.IsSuccessStatusCode && followRedirects ? 1 : 0;
                            text = ReadBody(response.Content);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                text = exception.Message;
            }

            GameObject.Find(gameObjectName).SendMessage(callBackFunction, status + "|" + callBackKey + "|" + text);
        }

        static string ReadBody(HttpContent content)
        {
            string mediaType = content.Headers.ContentType?.MediaType ?? string.Empty;
            if (mediaType.StartsWith("text/") || mediaType.Contains("json"))
            {
                return content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            return Convert.ToBase64String(content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        }

        static string Redirect(string url)
        {
            string target = Environment.GetEnvironmentVariable("FBCROSS_FACEBOOK_URL");
            if (!string.IsNullOrEmpty(target))
            {
                foreach (string facebookUrl in facebookUrls)
                {
                    if (url.StartsWith(facebookUrl))
                    {
                        return target.TrimEnd('/') + "/" + url.Substring(facebookUrl.Length);
                    }
                }
            }
            return url;
        }
    }
}
