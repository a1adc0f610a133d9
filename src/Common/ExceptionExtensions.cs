using System;

namespace FENRAVO.Common
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the innermost exception that has one, so that wrappers such as
        /// HttpRequestException give the underlying cause.
        /// </summary>
        public static string GetInnerMostSignificantMessage(this Exception self)
        {
            var exception = self;
            while (exception.InnerException != null && !string.IsNullOrEmpty(exception.InnerException.Message))
                exception = exception.InnerException;
            return exception.Message;
        }
    }
}
