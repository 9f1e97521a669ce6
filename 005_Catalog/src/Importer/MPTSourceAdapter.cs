/*
 * Raster adapter that works through plug wrappers and decides whether the opened file is imagery,
 * elevation, or both. It probes the file with two extra plug instances, one per type. The result
 * is computed on first read of Type and cached in _type, which starts at UnknownRaster as the
 * not-yet-computed marker. CalculateType never returns UnknownRaster, so the probe runs once.
 * GuidId and the area-of-interest box read from the base _tbPlug, so they need an opened file.
 */
using Catalog.Model;
using System;
using Catalog.TBImports;

namespace Catalog.Importer
{
    internal class MPTSourceAdapter : TerraBuilderSourceAdapter
    {
        public MPTSourceAdapter(string plugName) : base(plugName, SpatialItemType.Imagery)
        {
        }

        private SpatialItemType _type = SpatialItemType.UnknownRaster;

        public override SpatialItemType Type
        {
            get
            {
                if (this._type == SpatialItemType.UnknownRaster)
                {
                    this._type = CalculateType();
                }
                return this._type;
            }

        }

        private SpatialItemType CalculateType()
        {
            // Check if this is Elevation and not Imagery
            int imgFormat = -1;
            int elevFormat = -1;

            imgFormat = GetPictureFormat(GetTBType(SpatialItemType.Imagery), 14);
            elevFormat = GetPictureFormat(GetTBType(SpatialItemType.Elevation), 16);
            // Only the imagery probe failing gives Elevation, and only the elevation probe failing
            // gives Imagery. Both succeeding or both failing gives RasterComplex.
            if ((imgFormat == -1) && (elevFormat != -1))
            { 
                return SpatialItemType.Elevation;
            }

            if (imgFormat != -1 && elevFormat == -1)
            {
                return SpatialItemType.Imagery;
            }

            return SpatialItemType.RasterComplex;
        }
        
        private int GetPictureFormat(int type, int param) // param 14: TB_PLUG_PICTURE_FORMAT, param 16: TB_PLUG_ELEVATION_FORMAT
        {
            // Each call loads OpenedFilePath into a fresh wrapper named with the plug and the
            // given type. Any exception, including one raised by ThrowExceptionIfError, becomes
            // -1, so -1 is returned both for failure and for a plug that itself reports -1.
            try
            {
                using (TBPlugWrapper tbwrapper = new TBPlugWrapper())
                {
                    ThrowExceptionIfError(tbwrapper.SetName(this.PlugName, type), false);
                    ThrowExceptionIfError(tbwrapper.LoadFile(this.OpenedFilePath), false);

                    return tbwrapper.InstanceGetIntParam(param);
                }
            }
            catch
            {
                return -1;
            }
        }

        public override Guid GuidId
        {
            get
            {
                return _tbPlug.InstanceGetGuidParam(21);
            }
        }

        public override Region LatLonAreaOfInterestBoundingBox
        {
            get
            {
                Region areaOfInterest = _tbPlug.GetMPTAreaOfInterest();
                if (areaOfInterest != null)
                {
                    // The area's width and height are truncated to long: TopLeftX 100.7 and
                    // BottomRightX 350.2 give x = 249. Both are passed by reference to
                    // ReprojectTo, which converts the area from the file's projection to WGS84. A
                    // null area from the plug gives null.
                    long x = (long)(areaOfInterest.BottomRightX - areaOfInterest.TopLeftX);
                    long y = (long)(areaOfInterest.TopLeftY - areaOfInterest.BottomRightY);

                    return SpatialReference
                        .BuildSpatialReference(ProjectionWellKnownText, false, false)
                        .ReprojectTo(SpatialReference.WGS84, areaOfInterest, ref x, ref y);
                }
                else
                    return null;
            }
        }
    }
}
