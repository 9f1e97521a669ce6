/*
 * Holds a coordinate system as WKT text, with a display description and a lat/lon flag, and passes
 * the projection work to a ProjectionWrapper: description lookup, planarity checks, unit
 * conversion and region reprojection. BuildSpatialReference is the usual entry point. It validates
 * the WKT, runs the constructor (which stores the text and looks up a description), then calls
 * SetLatLon and settles the final description. Equality first compares WKT strings and, when they
 * differ, asks a new ProjectionWrapper whether both texts describe the same system. So == and
 * Equals can create a wrapper per call.
 */
using Catalog.TBImports;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Globalization;
using System.Web;

namespace Catalog.Model
{
    [Serializable]
    public class SpatialReference : Entity, IEquatable<SpatialReference>
    {
        private string _WellKnownText;
        /// <summary>
        /// Null means the lat/lon state was never set; IsLatLon reads null as false.
        /// </summary>
        private bool? _IsLatLonInternal;

        /// <summary>
        /// Builds a new instance on every access, so reference identity never matches; callers that
        /// use == against it go through Equals, which compares the WKT.
        /// </summary>
        public static SpatialReference WGS84
        {
            get
            {
                return new SpatialReference()
                {
                    Description = "WGS 84",
                    WellKnownText = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.01745329251994328,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]",
                    IsLatLonInternal = true
                };
            }
        }
        public string Description { get; set; }

        public string WellKnownText
        {
            get
            {
                return this._WellKnownText;
            }
            set
            {
                this._WellKnownText = value;
            }
        }

        /// <summary>
        /// Protected access to the raw nullable flag lets the WGS84 initializer mark the value as
        /// set.
        /// </summary>
        protected bool? IsLatLonInternal
        {
            get
            {
                return this._IsLatLonInternal;
            }
            set
            {
                this._IsLatLonInternal = value;
            }
        }

        public bool IsLatLon
        {
            get
            {
                return this._IsLatLonInternal ?? false;
            }
            set
            {
                this._IsLatLonInternal = value;
            }
        }

        public bool IsWKTFull { get; set; }

        public SpatialReference()
        {
        }

        /// <summary>
        /// Hides the base Id; the setter goes through base.ResetId instead of assigning directly.
        /// </summary>
        public new long Id
        {
            get
            {
                return base.Id;
            }
            set
            {
                base.ResetId(value);
            }
        }

        /// <summary>
        /// IsWKTFull is set first; SetWellKnownText throws InvalidOperationException if IsTransient
        /// reports the entity as already persisted.
        /// </summary>
        public SpatialReference(string wellKnownText, bool isWKTFull = false)
        {
            IsWKTFull = isWKTFull;
            SetWellKnownText(wellKnownText);
        }

        private void SetWellKnownText(string wellKnownText)
        {
            //The WKT is a primary key so we shouldn't change it if the transaction has been persisted. 
            if (!IsTransient())
            {
                throw new InvalidOperationException("Can not change persisted SpatialRefrence");
            }
            WellKnownText = wellKnownText;
            // Null or empty text skips the lookup and leaves Description unchanged, which is null
            // for a new instance.
            if (String.IsNullOrEmpty(WellKnownText))
            {
                return;
            }

            using (var projectionWrapper = new ProjectionWrapper())
            {
                Description = projectionWrapper.GetDescription(WellKnownText);
            }
            // When the wrapper finds no description, the raw WKT becomes the description so
            // ToString still shows something.
            if (Description == null)
            {
                Description = wellKnownText;
            }
        }

        /// <summary>
        /// Sets whether this reference is lat/lon.
        /// </summary>
        /// <param name="projectionWrapper">An optional projection wrapper.  If it is null, the function will create a
        ///    temporary one, and dispose of it before exiting.</param>
        public void SetLatLon(ProjectionWrapper projectionWrapper = null)
        {
            bool createdLocally = projectionWrapper != null;
            var projWrap = projectionWrapper ?? new ProjectionWrapper();

            // The reference counts as lat/lon only if it is not planar and is not the same system
            // as the WKT fetched by EPSG code below.
            bool isPlanar = projWrap.IsPlanar(_WellKnownText);
            var earthCenteredEarthFixedWKT = projWrap.GetWktFromEPSG(4978);
            _IsLatLonInternal = !isPlanar && !projWrap.IsSame(_WellKnownText, earthCenteredEarthFixedWKT);
            if (!createdLocally)
            {
                projWrap.Dispose();
            }
        }

        public double UppToMeters(double upp)
        {
            return UppToMeters(upp, 0, 0);
        }

        /// <summary>
        /// For a reference equal to WGS84, the value comes back unchanged and no wrapper is
        /// created. Otherwise y1, y2 and the units-per-pixel value go to MppFromWkt; the
        /// one-argument overload passes 0 for both y values.
        /// </summary>
        public double UppToMeters(double upp, double y1, double y2)
        {
            if (this == WGS84)
            {
                return upp;
            }
            using (var projectionWrapper = new ProjectionWrapper())
            {
                return projectionWrapper.MppFromWkt(WellKnownText, y1, y2, upp);
            }
        }
        /// <summary>
        /// Reprojects the <see cref="Region" /> to a <see cref="SpatialReference" />.
        /// </summary>
        /// <param name="targetSR">The target <see cref="SpatialReference" />.</param>
        /// <param name="region">The source <see cref="Region" />.</param>
        /// <param name="width">The width in meters.</param>
        /// <param name="height">The height in meters.</param>
        public Region ReprojectTo(SpatialReference targetSR, Region region, ref long width, ref long height)
        {
            return Reproject(this, targetSR, region, ref width, ref height);
        }

        /// <summary>
        /// Reprojects the region from the image space to lat/lon.
        /// </summary>
        /// <param name="wkt">WKT for the image.</param>
        /// <param name="region">Region corners in image space</param>
        /// <returns>Region re-projected into lat/lon</returns>
        public static Region ReprojectToLatLon(string wkt, Region region)
        {
            // Any exception from building or reprojecting is swallowed and yields null. For
            // example, an empty wkt makes BuildSpatialReference return null, the ReprojectTo call
            // on it throws, and null is returned.
            Region result = null;
            try
            {
                var sr = SpatialReference.BuildSpatialReference(wkt, true);
                var targetSR = SpatialReference.WGS84;

                // The width and height filled in by the reprojection are discarded here.
                long width = 0, height = 0;
                result = sr.ReprojectTo(targetSR, region, ref width, ref height);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Reprojects the <see cref="Region" /> of a spatial reference in to a spatial reference in to another.
        /// </summary>
        /// <param name="sourceSR">The source <see cref="SpatialReference" />.</param>
        /// <param name="targetSR">The target <see cref="SpatialReference" />.</param>
        /// <param name="region">The source <see cref="Region" />.</param>
        /// <param name="width">The width in meters.</param>
        /// <param name="height">The height in meters.</param>
        public static Region Reproject(SpatialReference sourceSR, SpatialReference targetSR, Region region, ref long width, ref long height)
        {
            // Equal references, or a missing WKT on either side, skip the wrapper and return a
            // clone of the region (null if region is null), leaving width and height as passed in.
            if (sourceSR == targetSR || sourceSR?.WellKnownText == null || targetSR?.WellKnownText == null)
            {
                return region?.Clone();
            }

            using (var projectionWrapper = new ProjectionWrapper())
            {
                try
                {
                    double sourceTopLeftX = region.TopLeftX;
                    double sourceTopLeftY = region.BottomRightY;
                    double sourceBottomRightX = region.BottomRightX;
                    double sourceBottomRightY = region.TopLeftY;
                    projectionWrapper.ReprojectRegion(sourceSR.WellKnownText, targetSR.WellKnownText,
                                                     ref sourceTopLeftX, ref sourceTopLeftY,
                                                     ref sourceBottomRightX, ref sourceBottomRightY,
                                                     ref width, ref height);
                    return new Region(sourceTopLeftX, sourceBottomRightY, sourceBottomRightX, sourceTopLeftY);
                }
                catch (InvalidOperationException e)
                {
                    // Only InvalidOperationException is logged and turned into a null result;
                    // other exceptions reach the caller after the wrapper is disposed.
                    LanriDor.Logger.Warn(String.Format(CultureInfo.CurrentCulture, "Error reprojecting {0} from {1} to {2}", region, sourceSR.WellKnownText, targetSR.WellKnownText), e);
                }
            }
            return null;
        }

        public override string ToString()
        {
            // Can return null for an instance made with the default constructor whose Description
            // was never set.
            return this.Description;
        }

        public override int GetHashCode()
        {
            // Equivalent WKTs may be written differently, so the text cannot be hashed; all references share one hash.
            return 0;
        }

        public override bool Equals(object obj)
        {
            var sr = obj as SpatialReference;
            if (sr is null) return false;
            return this.Equals(sr);
        }

        public static bool operator ==(SpatialReference left, SpatialReference right)
        {
            // A null left operand equals only a null right operand; a null right operand with a
            // non-null left is handled by Equals, which returns false.
            if (left is not null)
            {
                return left.Equals(right);
            }
            return (right is null);
        }

        public static bool operator !=(SpatialReference left, SpatialReference right)
        {
            return (!(left == right));
        }

        internal static string GetSafeDescription(SpatialReference sr)
        {
            if (sr == null)
            {
                return Localization.L._("SpatialReferenceUnknown");
            }
            return sr.Description;
        }

        public static SpatialReference BuildSpatialReference(string wkt, bool forceIfNull = false, bool isWKTFull = false, string description = null)
        {
            // Null or empty text returns null before any validation or wrapper work.
            if (string.IsNullOrEmpty(wkt))
            {
                return null;
            }
            string conversionMessage = "";
            // With forceIfNull set to true, a WKT that fails validation still produces a
            // reference; conversionMessage is not read afterwards.
            if (CatalogAPI.IsWktValid(wkt, out conversionMessage) || forceIfNull)
            {
                var sr = new SpatialReference(wkt, isWKTFull);
                sr.SetLatLon();
                // An explicit description overrides the one found by the constructor, and a
                // description that is still null ends as an empty string.
                if (description != null)
                {
                    sr.Description = description;
                }
                if (sr.Description == null)
                {
                    sr.Description = "";
                }
                return sr;
            }
            return null;
        }

        public bool Equals(SpatialReference other)
        {
            if (other is null)
                return false;
            // Identical strings, including both null, match without creating a wrapper; otherwise
            // ProjectionWrapper.IsSame decides, so equivalent WKTs written differently compare
            // equal.
            if (this.WellKnownText == other.WellKnownText)
                return true;
            using var projectionWrapper = new ProjectionWrapper();
            return projectionWrapper.IsSame(WellKnownText, other.WellKnownText);
        }
    }
}
