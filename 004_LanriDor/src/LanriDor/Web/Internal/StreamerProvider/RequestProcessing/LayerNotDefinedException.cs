/*
 * Exception for a layer name that cannot be resolved, carrying the name and a localized message.
 */
using System;
using System.Globalization;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    [Serializable()]
    public class LayerNotDefinedException : StreamerException
    {
        public string LayerName { get; set; }

        /// <summary>
        /// Fills the localized template with the name using the current culture and passes
        /// "LayerNotDefined" as the second base argument.
        /// </summary>
        public LayerNotDefinedException(string layerName) : 
            base(
                string.Format(
                    CultureInfo.CurrentCulture, 
                    Localization.L._("Streaming_LayerNotDefined"), layerName), 
                "LayerNotDefined")
        {
            LayerName = layerName;
        }
    }
}
