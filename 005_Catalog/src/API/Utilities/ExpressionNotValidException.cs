/*
 * Signals that a search string failed to parse, carrying the reason as its message.
 */
using System;

namespace Catalog.API.Utilities
{
    public class ExpressionNotValidException : Exception
    {
        public ExpressionNotValidException(string errorMessage) : base(errorMessage)
        {
        }
    }
}
