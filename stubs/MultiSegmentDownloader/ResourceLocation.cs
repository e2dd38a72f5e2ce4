/*
 * Stand-in for the downloader library the models use (MultiSegmentDownloader): the address of a
 * resource to download.
 */
using System;

namespace MultiSegmentDownloader.Downloader
{
    [Serializable]
    public class ResourceLocation
    {
        public string URL { get; set; }

        public static ResourceLocation FromURL(string url)
        {
            return new ResourceLocation { URL = url };
        }

        /// <summary>
        /// True for an absolute http, https or ftp address.
        /// </summary>
        public static bool IsURL(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
        }
    }
}
