using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace QualeTra.Helpers
{
    // The chat's calls to its server (URLHelper builds their URLs); the answers are JSON.
    public static class ServiceHelper
    {
        private static readonly HttpClient client = new HttpClient();

        public static async Task<T> Get<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(await client.GetStringAsync(url));
        }

        // Sends a picked or taken file as a form (none: an empty body).
        public static async Task<T> Post<T>(string url, FileResult Photo)
        {
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                if (Photo != null)
                {
                    Stream stream = await Photo.OpenReadAsync();
                    content.Add(new StreamContent(stream), "file", Photo.FileName);
                }
                return await Read<T>(await client.PostAsync(url, Photo == null ? null : content));
            }
        }

        public static async Task<T> Post<T>(string url, object objectToSend)
        {
            using (StringContent content = new StringContent(JsonConvert.SerializeObject(objectToSend), Encoding.UTF8, "application/json"))
            {
                return await Read<T>(await client.PostAsync(url, content));
            }
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            using (response)
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
