using System.Net.Http;

namespace FENRAVO.TranslationAPI
{
    /// <summary>
    /// Holds the server's address and key, its HTTP clients, and builds its requests.
    /// </summary>
    public class TranslationAPIService : ITranslationAPI
    {
        protected readonly string mServerbaseAdress;
        protected readonly string mKey;

        public TranslationAPIService(ServerSettings serverSettings)
        {
            mServerbaseAdress = serverSettings.ServerBaseAddress;
            mKey = serverSettings.Key;
        }

        public TranslationOptions TranslationOptions { get; set; }

        /// <summary>
        /// Sends the translation requests.
        /// </summary>
        protected HttpClient Client { get; } = new HttpClient();

        /// <summary>
        /// Sends the short calls that manage a job.
        /// </summary>
        protected HttpClient PropertiesClient { get; } = new HttpClient();

        /// <summary>
        /// A request for {base}{path}?key={key}{query}; the query starts with its own '&amp;'.
        /// </summary>
        protected HttpRequestMessage CreateRequestMessage(string path, HttpMethod method, HttpContent content, string query)
        {
            return new HttpRequestMessage(method, $"{mServerbaseAdress}{path}?key={mKey}{query}")
            {
                Content = content
            };
        }
    }
}
