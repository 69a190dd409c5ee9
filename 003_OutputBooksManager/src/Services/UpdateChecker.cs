using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OutputBooksCommon;

namespace OutputBooksManager.Services
{
    public static class UpdateChecker
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Returns null when the address cannot be reached; a reply that is not valid JSON throws.
        /// </summary>
        public static async Task<VersionInfo?> CheckForUpdateAsync(string url)
        {
            try
            {
                var json = await _http.GetStringAsync(url);
                return JsonConvert.DeserializeObject<VersionInfo>(json);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
        }
    }
}
