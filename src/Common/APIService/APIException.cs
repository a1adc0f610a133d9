using System;
using System.Net;

namespace FENRAVO.Common.APIService
{
    /// <summary>
    /// An error reported by the service, with the status code of its answer.
    /// </summary>
    public class APIException : Exception
    {
        public APIException(string message)
            : base(message)
        {
        }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// The delay in milliseconds that the server's Retry-After header asks for, else 0.
        /// </summary>
        public int MinimalRetryDelay { get; set; }

        /// <summary>
        /// Too many requests and server errors may pass when the request is sent again.
        /// </summary>
        public bool IsRetryable
        {
            get { return (int)StatusCode == 429 || (int)StatusCode >= 500; }
        }
    }
}
