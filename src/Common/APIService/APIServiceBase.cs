using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FENRAVO.Common.APIService.Data;

namespace FENRAVO.Common.APIService
{
    /// <summary>
    /// Reads the service's JSON answers and turns its errors into APIException.
    /// </summary>
    public static class APIServiceBase
    {
        /// <summary>
        /// Deserializes the JSON body, and throws an APIException when it carries an error.
        /// </summary>
        public static async Task<T> ReadAsValidJSONWarningErrorAsync<T>(HttpContent content) where T : WarningError
        {
            var json = await content.ReadAsStringAsync().ConfigureAwait(false);
            var value = JsonConvert.DeserializeObject<T>(json);
            if (value?.Error != null)
                throw new APIException(value.Error.Message);
            return value;
        }

        /// <summary>
        /// Throws the error of a response that did not succeed, else reads its content.
        /// </summary>
        public static async Task<T> ReadAsValidJSONWarningErrorAsync<T>(HttpResponseMessage response) where T : WarningError
        {
            if (!response.IsSuccessStatusCode)
                throw await TryToExtractInfoFromErrorResponse(response).ConfigureAwait(false);
            return await ReadAsValidJSONWarningErrorAsync<T>(response.Content).ConfigureAwait(false);
        }

        /// <summary>
        /// The response's status code, its Retry-After delay and the body's error message; a body
        /// that is not such JSON gives the reason phrase instead.
        /// </summary>
        public static async Task<APIException> TryToExtractInfoFromErrorResponse(HttpResponseMessage response)
        {
            string message = null;
            try
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                message = JsonConvert.DeserializeObject<WarningError>(json)?.Error?.Message;
            }
            catch (JsonException)
            {
            }

            var retryAfter = response.Headers.RetryAfter;
            var delay = retryAfter?.Delta ?? (retryAfter?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.Zero;
            return new APIException(message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}")
            {
                StatusCode = response.StatusCode,
                MinimalRetryDelay = (int)Math.Max(0, delay.TotalMilliseconds)
            };
        }
    }
}
