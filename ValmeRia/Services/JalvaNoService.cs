/*
 * Builds addresses for a set of remote API endpoints and fetches them through one shared
 * HttpClient. Both fetch methods map an ApiServiceName to a base path, append the caller's verb,
 * and turn every failure into a return value instead of an exception: null for the byte version,
 * marker strings for the text version. The remaining methods only build addresses for callers to
 * open elsewhere and send no request. The client, its cookies and its timeout are set up once in
 * the constructor and reused by every request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;

namespace ValmeRia.Services
{
    class JalvaNoService
    {
        /// <summary>
        /// Created once per instance and reused for every request, so its cookie container, headers
        /// and timeout carry across calls.
        /// </summary>
        HttpClient hmHttpClient;
        // Every address starts from the VALMERIA_API_URL setting, read when it is used.
        static string API_BASE_URL => Environment.GetEnvironmentVariable("VALMERIA_API_URL") ?? "https://www.legalreports.example";
        /// <summary>
        /// Each of these properties rebuilds its string on every access, and the verb is appended
        /// after ?v= as given with no encoding, so a verb of abc yields a search address ending in
        /// /API/searchHandler.aspx?v=abc.
        /// </summary>
        static string SEARCH_API_URL => API_BASE_URL + "/API/searchHandler.aspx?v=";
        static string HITLIST_API_URL => API_BASE_URL + "/API/resultsHandler.aspx?v=";
        static string JUDGMENT_API_URL => API_BASE_URL + "/JudgementMD.aspx?v=";
        static string PDF_API_URL => API_BASE_URL + "/ViewdocMD.aspx?v=";
        static string SECURITY_API_URL => API_BASE_URL + "/API/securityHandler.aspx?v=";
        static string PAYMENT_API_URL => API_BASE_URL + "/API/transactionHandler.aspx?v=";
        static string HEADLINES_API_URL => API_BASE_URL + "/API/headlinesHandler.aspx?v=";
        /// <summary>
        /// Unlike the other addresses this one takes no verb.
        /// </summary>
        static string PACKAGE_YEARLY_API_URL => API_BASE_URL + "/megadigest/packheadlines.aspx";
        
        public JalvaNoService()
        {
            // The base address is read once here to scope the cookie, while request addresses
            // re-read the setting on every use, so a later change to the setting moves requests
            // but not the cookie's scope.
            Uri BaseAddress = new Uri(API_BASE_URL);
            var cookieContainer = new CookieContainer();
            cookieContainer.Add(BaseAddress, new Cookie("ASPXAUTHLFL", ""));
            // Attaching the container to the handler lets cookies returned by the server be stored
            // and sent back on later requests through this client.
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = cookieContainer
            };
            hmHttpClient = new HttpClient(handler);
            hmHttpClient.DefaultRequestHeaders.Add("User-Agent", "Xamarin-MD");
            // The arguments are days, hours, minutes, seconds and milliseconds, so this is 180
            // seconds: a request may wait up to three minutes before it is cancelled.
            hmHttpClient.Timeout = new TimeSpan(0, 0, 0, 180, 0);

        }

        /// <summary>
        /// Returns the body as bytes, or null on an error status or any exception, so callers can't tell a network
        /// failure from another error.
        /// </summary>
        public async Task<byte[]> GetApiResultByteArray(ApiServiceName apiService, string verb)
        {
            string apiUrl = "";
            // Print maps to the PDF address; any value without a case leaves apiUrl empty.
            switch (apiService) 
            {
                case (ApiServiceName.Search):
                    apiUrl = SEARCH_API_URL + verb;
                    break;
                case (ApiServiceName.Hitlist):
                    apiUrl = HITLIST_API_URL + verb;
                    break;
                case (ApiServiceName.Security):
                    apiUrl = SECURITY_API_URL + verb;
                    break;
                case (ApiServiceName.Headlines):
                    apiUrl = HEADLINES_API_URL + verb;
                    break;
                case (ApiServiceName.Print):
                    apiUrl = PDF_API_URL + verb;
                    break;
                default:
                    break;
            }

            try
            {
                // An error status returns null, like a failed request.
                HttpResponseMessage response = await hmHttpClient.GetAsync(apiUrl, HttpCompletionOption.ResponseContentRead);
                if (!response.IsSuccessStatusCode)
                    return null;
                // ResponseContentRead means the body is already buffered before this read.
                return response.Content == null ? null : await response.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (Exception)
            {
                // A timeout surfaces as a cancellation exception and also ends here as null.
                return null;
            }
        }

        /// <summary>
        /// Returns the body as text, or "ERRORNET" for an HttpRequestException and "ERROR" for an
        /// error status or any other exception, so a caller must compare against these values.
        /// </summary>
        public async Task<string> GetApiResult(ApiServiceName apiService, string verb)
        {
            string apiUrl = "";
            // Same mapping as in GetApiResultByteArray; keep the two switches in step when adding
            // a service.
            switch (apiService)
            {
                case (ApiServiceName.Search):
                    apiUrl = SEARCH_API_URL + verb;
                    break;
                case (ApiServiceName.Hitlist):
                    apiUrl = HITLIST_API_URL + verb;
                    break;
                case (ApiServiceName.Security):
                    apiUrl = SECURITY_API_URL + verb;
                    break;
                case (ApiServiceName.Headlines):
                    apiUrl = HEADLINES_API_URL + verb;
                    break;
                case (ApiServiceName.Print):
                    apiUrl = PDF_API_URL + verb;
                    break;
                default:
                    break;
            }
            
            try
            {
                HttpResponseMessage response = await hmHttpClient.GetAsync(apiUrl, HttpCompletionOption.ResponseContentRead);
                // An error status is reported as "ERROR".
                if (!response.IsSuccessStatusCode)
                    return "ERROR";
                return (response.Content == null ? null : await response.Content.ReadAsStringAsync()).ToString();
            }
            catch (HttpRequestException)
            {
                // Only a transport-level HttpRequestException gets the separate network marker; a
                // timeout falls through to the general catch.
                return "ERRORNET";
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        /// <summary>
        /// These helpers return a string for a caller to open and never use hmHttpClient.
        /// </summary>
        public string GetJudgmentUrl(string verb)
        {
            return JUDGMENT_API_URL + verb;
        }

        public string GetPdfUrl(string verb)
        {
            return PDF_API_URL + verb;
        }

        public string GetPayemntUrl(string verb)
        {
            return PAYMENT_API_URL + verb;
        }

        public string GetPackageUrl()
        {
            return PACKAGE_YEARLY_API_URL;
        }
    }
}
