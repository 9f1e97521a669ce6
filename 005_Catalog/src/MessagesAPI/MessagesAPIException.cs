/*
 * A custom exception that only forwards an error message, and optionally a causing exception, to
 * Exception.
 */
using System;

namespace Catalog.MessagesAPI
{
    public class MessagesAPIException : Exception
    {
        public MessagesAPIException(string errorMessage) : base(errorMessage)
        { }

        /// <summary>
        /// The causing exception becomes InnerException.
        /// </summary>
        public MessagesAPIException(string errorMessage, Exception exception) : base(errorMessage, exception)
        { }
    }
}
