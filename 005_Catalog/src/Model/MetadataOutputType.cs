/*
 * Metadata output formats: the unmodified result, FGDC variants and ISO variants, numbered
 * implicitly from 0.
 */
namespace Catalog.Model
{
    public enum MetadataOutputType
    {
        /**
         * Output result unmodified
         */
        Unmodified,

        FGDC,
        FGDC_Classic,
        FGDC_ESRI,
        FGDC_FAQ,
        FGDC_GeographyNetwork,

        ISO,
        ISO_GeographyNetwork
    }
}
