using System.Net;
using System.Net.Cache;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JalnebexCommon.Utilities
{
    public static class UrlUtils
    {
        /// <summary>
        /// GETs the url and reads its JSON body as a T; an HTTP error answer throws a WebException.
        /// </summary>
        public static async Task<T> GetDataFromUrl<T>(string url, ICredentials credentials, bool bypassCache)
        {
            using (var client = CreateClient(credentials))
            {
                if (bypassCache)
                {
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                }

                return JsonConvert.DeserializeObject<T>(await client.DownloadStringTaskAsync(url));
            }
        }

        /// <summary>
        /// PUTs the text to the url; false when the service answers with an HTTP error.
        /// </summary>
        public static async Task<bool> PutTextToUrl(string url, string contentType, ICredentials credentials, string text)
        {
            using (var client = CreateClient(credentials))
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                try
                {
                    await client.UploadStringTaskAsync(url, "PUT", text);
                    return true;
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    return false;
                }
            }
        }

        private static WebClient CreateClient(ICredentials credentials)
        {
            return new WebClient { Encoding = Encoding.UTF8, Credentials = credentials };
        }
    }
}
