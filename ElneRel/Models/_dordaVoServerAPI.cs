/*
 * Talks to the server over HTTP. Endpoint URLs are built once from a base URL in the app settings,
 * and the methods then send GET requests for product data, messages and help text. Response
 * streams go to PathHelper, which reads them as text and parses the JSON. Product data is fetched
 * through GetRequest with a 25-second timeout and no caching, while messages and instructions use
 * a plain request with default settings. Any failure while fetching product data is rethrown as
 * one exception with a fixed message; the other calls let their exceptions propagate unchanged.
 */
using MultiSegmentDownloader.Downloader;
using ElneRel.Helpers;
using System;
using System.Configuration;
using System.Net;
using System.Net.Cache;

namespace ElneRel.Models
{
    class _dordaVoServerAPI : I8DioServerAPI
    {
        private readonly string _getJsonObjectUrl;
        private readonly string _getBannerUrl;
        private readonly string _getMessagesUrl;
        private readonly string _getHelpInstructions;
        public _dordaVoServerAPI()
        {
            // If the key is absent this is null, and string concatenation treats null as empty, so
            // each URL is left as just its path part.
            string baseUrl = ConfigurationManager.AppSettings["BrasaliaServerUrl"];

            // Placeholders {0} to {2} are filled in GetProductData as serial code, client OS and
            // application version.
            _getJsonObjectUrl = baseUrl + "/DownloadHelper/GetJsonObject?serialCode={0}&clientOs={1}&applicationVersion={2}";
            _getBannerUrl = baseUrl + "/DownloadHelper/GetBanners";
            _getMessagesUrl = baseUrl + "/DownloadHelper/GetMessages?serialCode={0}";
            _getHelpInstructions = baseUrl + "/DownloadHelper/Instructions";
        }

        public ProductsData GetProductData(string serialCode, string clientOs, string applicationVersion)
        {
            try
            {
                // Only the serial code is escaped, so characters such as '&' or spaces in it
                // cannot split the query; OS and version are inserted as given.
                var location = ResourceLocation.FromURL(
                    string.Format(_getJsonObjectUrl, Uri.EscapeDataString(serialCode), clientOs, applicationVersion)
                );
                // 25000 ms replaces GetRequest's 10000 ms default for this call.
                var request = (HttpWebRequest) GetRequest(location, 25000);
                request.KeepAlive = true;
                return PathHelper.GetProductsDataFromStream(request.GetResponse().GetResponseStream());
            }
            catch (Exception exception)
            {
                // This covers request, network and JSON parse errors alike; the original error
                // stays available as InnerException.
                throw new Exception("Unable to get Product data.", exception);
            }
        }

        /// <summary>
        /// NoCacheNoStore bypasses every cache, so each call reaches the server and stores nothing
        /// locally. Creation errors return null instead of throwing.
        /// </summary>
        protected WebRequest GetRequest(ResourceLocation location, int timeOut = 10000)
        {
            try
            {
                var request = WebRequest.Create(location.URL);
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.Timeout = timeOut;

                return request;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public Messages GetMessages(string serialCode)
        {
            string messageJson = DownloadText(string.Format(_getMessagesUrl, serialCode));
            return PathHelper.JsonToMessages(messageJson);
        }

        public string GetHelpInstructions()
        {
            return DownloadText(_getHelpInstructions);
        }

        /// <summary>
        /// Uses default timeout and cache settings. GetStringFromStream returns an empty string if
        /// reading the body fails.
        /// </summary>
        private static string DownloadText(string url)
        {
            return PathHelper.GetStringFromStream(WebRequest.Create(url).GetResponse().GetResponseStream());
        }

    }
}
