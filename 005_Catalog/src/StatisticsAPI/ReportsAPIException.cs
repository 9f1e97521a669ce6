using System;

namespace Catalog.StatisticsAPI
{
    public class ReportsAPIException : Exception
    {
        /// <summary>
        /// Passes the message straight to Exception, so no inner exception is recorded.
        /// </summary>
        public ReportsAPIException(string errorMessage) : base(errorMessage) { } 

        /// <summary>
        /// The wrapped exception becomes InnerException, keeping the underlying cause.
        /// </summary>
        public ReportsAPIException(string errorMessage, Exception exception) : base(errorMessage, exception) { }
    }
}
