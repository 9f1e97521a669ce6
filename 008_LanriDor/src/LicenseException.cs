/*
 * Reports a license failure whose Message is always the localized "InvalidLicense" text, whatever
 * constructor was used. The caller's detail is kept apart and shown only by ToString, as
 * "Message:detail".
 */
using System;
using IxvaTo.Common.Localization;

namespace LanriDor
{
    /// <summary>
    /// Indicates license exception
    /// </summary>
    public class LicenseException : Exception
    {
        private string _errorMessage;
        public LicenseException(string errorMessage)
        {
            _errorMessage = errorMessage;
        }
        public LicenseException() { }

        public LicenseException(string message, Exception innerException)
            : base(Localization.L._("InvalidLicense"), innerException)
        {
            _errorMessage = message;
        }

        public override string Message
        {
            get
            {
                return Localization.L._("InvalidLicense");
            }
        }

        public override string ToString()
        {
            return Message + ":" + _errorMessage;
        }

        /// <summary>
        /// Returns null, so the trace is never shown through this property.
        /// </summary>
        public override string StackTrace
        {
            get { return null; }
        } 
    }
}
