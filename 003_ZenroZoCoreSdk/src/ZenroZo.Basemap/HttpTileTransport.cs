/*
 * Fetches a URL over HTTP synchronously, blocking the calling thread on the async client, and
 * returns the body bytes. A 404 gives null and any other failure throws. One HttpClient created in
 * the constructor serves every Get call, so the timeout given at construction applies to all
 * requests.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace ZenroZo.Geo.Net
{
    // HTTP GET с таймаутом и User-Agent. Ответ 404 - данных нет (null), прочие ошибки - исключение.
    internal sealed class HttpTileTransport
    {
        private readonly HttpClient _client;

        public HttpTileTransport(int timeoutMs)
        {
            _client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        }

        public byte[] Get(string url, string userAgent, CancellationToken ct)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                HttpResponseMessage response;
                try
                {
                    // Blocks until the response arrives; when the client's Timeout expires the
                    // request is cancelled, which surfaces as TaskCanceledException.
                    response = _client.SendAsync(request, ct).GetAwaiter().GetResult();
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter tells a client timeout from caller cancellation: only when ct was
                    // not cancelled does the exception become TimeoutException, while a real
                    // cancellation propagates unchanged.
                    throw new TimeoutException("Нет ответа от " + url);
                }
                using (response)
                {
                    // Not found is an expected answer here, so it is checked before the general
                    // success test that would otherwise throw for it.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("HTTP " + (int)response.StatusCode + " " + url);
                    }
                    // The body is read only for 2xx statuses.
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
        }
    }
}
