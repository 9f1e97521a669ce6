/*
 * Adapter for KML items whose projection is always WGS84 well-known text, whatever file is opened.
 */
using Catalog.Model;

namespace Catalog.Importer
{
   internal class GoogleEarthSourceAdapter : SourceAdapter
   {
      public GoogleEarthSourceAdapter() : base(SpatialItemType.KML)
      {
      }

      public override string ProjectionWellKnownText
      {
         get
         {
            return SpatialReference.WGS84.WellKnownText;
         }
      }
   }
}
