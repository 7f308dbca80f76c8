using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace AltTesterDesktop.Networking
{
    /// <summary>
    /// HTTP access to the vendor's web back end. Every address is built from BaseAddress, a setting
    /// read from the DESKTOP_BACKEND_URL environment variable. Failures are answered with a
    /// response instead of an exception: 408 for a timeout, 503 when the back end can't be reached.
    /// </summary>
    public static class NetworkController
    {
        public static string BaseAddress = Environment.GetEnvironmentVariable("DESKTOP_BACKEND_URL") ?? "http://localhost:5080";

        public static string ALTTESTERDOTCOM => BaseAddress.TrimEnd('/');
        public static string LICENSE_MIDDLEWARE_URL => ALTTESTERDOTCOM + "/license-middleware";
        public static string GET_LATEST_NEWS_URL => LICENSE_MIDDLEWARE_URL + "/get-latest-news";

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public static async Task<bool> CheckForInternetConnection(bool logError = false)
        {
            var response = await Get(ALTTESTERDOTCOM + "/alttester-desktop-versions");
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable || response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                if (logError)
                {
                    LogsUtils.Log(LogType.Error, "No internet connection available, please check your network.");
                }
                return false;
            }
            return true;
        }

        public static Task<HttpResponseMessage> Get(string url)
        {
            return send(() => new HttpRequestMessage(HttpMethod.Get, url), 1, 30000);
        }

        public static async Task<HttpResponseMessage> Post(string url, HttpContent content, int retries = 1, int timeoutMs = 30000)
        {
            // The body is read once, because a sent request's content is disposed and can't be
            // sent again on a retry.
            byte[] body = await content.ReadAsByteArrayAsync();
            return await send(() =>
            {
                var retryContent = new ByteArrayContent(body);
                retryContent.Headers.ContentType = content.Headers.ContentType;
                return new HttpRequestMessage(HttpMethod.Post, url) { Content = retryContent };
            }, retries, timeoutMs);
        }

        /// <summary>
        /// Tries up to retries times; only an unreachable back end is retried.
        /// </summary>
        private static async Task<HttpResponseMessage> send(Func<HttpRequestMessage> request, int retries, int timeoutMs)
        {
            string error = "";
            for (int attempt = 0; attempt < Math.Max(1, retries); attempt++)
            {
                using (var cancellation = new CancellationTokenSource(timeoutMs))
                {
                    try
                    {
                        var response = await client.SendAsync(request(), cancellation.Token);
                        await response.Content.LoadIntoBufferAsync();
                        return response;
                    }
                    catch (OperationCanceledException)
                    {
                        return answer(HttpStatusCode.RequestTimeout, "The request timed out.");
                    }
                    catch (HttpRequestException e)
                    {
                        error = e.GetBaseException().Message;
                    }
                }
            }
            return answer(HttpStatusCode.ServiceUnavailable, "An error occurred while sending the request. Please try again. " + error);
        }

        private static HttpResponseMessage answer(HttpStatusCode statusCode, string message)
        {
            return new HttpResponseMessage(statusCode) { Content = new StringContent(message) };
        }
    }
}
