using System.Net.Http;
using System.Text;

namespace VelbeDor
{
    /// <summary>
    /// Posts settings to the SteamVR driver's local endpoints.
    /// </summary>
    public static class HttpRequestHelper
    {
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        /// <summary>
        /// Posts json and waits for the answer. Throws when nothing answers or the answer is an
        /// error status.
        /// </summary>
        public static string Post(string url, string json)
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Body of a driver settings post: the stream priority and the current recipient.
    /// </summary>
    public class JsonData<T1, T2>
    {
        public T1 priority { get; }
        public T2 current_recipient { get; }

        public JsonData(T1 priority, T2 current_recipient)
        {
            this.priority = priority;
            this.current_recipient = current_recipient;
        }
    }

    public class Priority<T>
    {
        public T enable { get; }

        public Priority(T enable)
        {
            this.enable = enable;
        }
    }

    public class CurrentRecipient<T>
    {
        public T enable { get; }

        public CurrentRecipient(T enable)
        {
            this.enable = enable;
        }
    }
}
