/*
 * Sends an HTTP POST whose body is a string, form-encoded pairs or raw bytes, and returns the
 * response body as a string. Each PostAndResponse overload builds the body, stores it in the
 * shared httpContent field, then calls PostData, which reads that field. PostData makes the
 * request on a fresh HttpClient, hands the task to JigTaskMonitor, then reads and logs the
 * response. Every path surfaces errors as JigCustomException, and any exception that is not
 * already one is wrapped.
 */
using LanteVo.Common;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanteVo
{
    internal abstract class HttpClientBase
    {



        /// <summary>
        /// Set by whichever PostAndResponse ran last and read by PostData, so it must be assigned
        /// before PostData is called.
        /// </summary>
        private HttpContent httpContent;


        public async Task<string> PostAndResponse(string content, Encoding encoding, string mediaType, string uri, double timeoutMs)
        {
            // Only the string overload logs the outgoing request; the timeout is logged as text,
            // e.g. "5000".
            Message.Info.PostAndResponseStringContent(content, encoding.ToString(), mediaType, uri, timeoutMs.ToString());
            try
            {

                httpContent = new StringContent(content, encoding, mediaType);
                return await PostData(uri, timeoutMs);

            }
            catch (JigCustomException)
            {
                // Already-wrapped errors from PostData pass through unchanged so they are not
                // wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {

                // Catches failures such as StringContent rejecting the media type, as well as
                // anything else thrown here.
                throw new JigCustomException(ex);
            }



        }
        public async Task<string> PostAndResponse(IEnumerable<KeyValuePair<string, string>> nameValueCollection, string uri, double timeoutMs)
        {
            try
            {

                // The pairs are joined as name=value with '&', so ("a","1") and ("b","2") become
                // "a=1&b=2".
                httpContent = new FormUrlEncodedContent(nameValueCollection);
                return await PostData(uri, timeoutMs);

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {

                throw new JigCustomException(ex);
            }
        }

        public async Task<string> PostAndResponse(byte[] content, string uri, double timeoutMs)
        {
            try
            {

                httpContent = new ByteArrayContent(content);
                return await PostData(uri, timeoutMs);

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {

                throw new JigCustomException(ex);
            }
        }




        private async Task<string> PostData(string uri, double timeoutMs)
        {
            try
            {
                // A new client is created for each post and disposed once the response has been
                // read.
                using (var handler = new HttpClient())
                {
                    var tokenSource = new CancellationTokenSource();

                    // For example, 5000 gives a limit of five seconds.
                    handler.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                    var task = handler.PostAsync(uri, httpContent, tokenSource.Token);
                    await JigTaskMonitor.AddTaskCancelToken( task, tokenSource, GetType().Name, nameof(PostData), true);
                    // The inner await yields the response message; the outer await reads its body
                    // as a string.
                    var response = await (await task).Content.ReadAsStringAsync();


                    Message.Debug.PostResponse(response);
                    return response;
                }

            }
            catch (JigCustomException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The error is logged here before wrapping, so a caller's rethrow does not log it
                // again.
                JigLogManager.Instance.SetErrorAsync("HTTP client post fail.");
                throw new JigCustomException(ex);
            }


        }




        private class Message
        {
            public class Info
            {
                public static void PostAndResponseStringContent(string content, string encoding, string mediaType, string uri, string timeoutMs)
                {
                    JigLogManager.Instance.SetInfoAsync("HTTP client post / Content : " + content + " / Encoding : " + encoding + " / MediaType : " + mediaType + " / URI : " + uri + " / TimeoutMs : " + timeoutMs);
                }
            }

            public class Debug
            {
                public static void PostResponse(string resString)
                {
                    JigLogManager.Instance.SetDebugAsync("HTTP client post response : " + resString);
                }
            }
        }


    }
}
