using System;
using System.Globalization;

namespace Catalog.Model
{
    /// <summary>
    /// Defines a Data Coverage/Bounding Box with (X,Y) coordinates.
    /// </summary>
    [Serializable]
    public class Region : IEquatable<Region>
    {
        /// <summary>
        /// This single instance is shared by all callers. Use Clone() to get a copy to change.
        /// </summary>
        public static readonly Region WorldLatLon = new Region(-180, 90, 180, -90);
        private const double EPSILON = 5.0e-7;

        public Region()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="upperLeftX">Upper Left X</param>
        /// <param name="upperLeftY">Upper Left Y</param>
        /// <param name="lowerRightX">lower Right X</param>
        /// <param name="lowerRightY">lower Right Y</param>
        public Region(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            TopLeftX = upperLeftX;
            TopLeftY = upperLeftY;
            BottomRightX = lowerRightX;
            BottomRightY = lowerRightY;
        }

        /// <summary>
        /// Gets or sets Upper Left X
        /// </summary>
        public double TopLeftX { get; set; }

        /// <summary>
        /// Gets or sets Upper Left Y
        /// </summary>
        public double TopLeftY { get; set; }

        /// <summary>
        /// Gets or sets lower Right X
        /// </summary>
        public double BottomRightX { get; set; }

        /// <summary>
        /// Gets or sets lower Right Y
        /// </summary>
        public double BottomRightY { get; set; }

        public override string ToString()
        {
            // Formatting follows the current culture, so the decimal mark varies by machine. Each
            // value gets six decimals.
            return string.Format(CultureInfo.CurrentCulture, "{0:F6},{1:F6} {2:F6},{3:F6}", TopLeftX, TopLeftY, BottomRightX, BottomRightY);
        }

        // override object.Equals
        public override bool Equals(object obj)
        {
            if (obj is not Region other)
            {
                return false;
            }

            return Equals(other);
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            // XOR ignores which property holds which value, so boxes with swapped coordinates
            // share a hash. That is allowed, since equal boxes still hash alike.
            return BottomRightX.GetHashCode() ^ BottomRightY.GetHashCode() ^
                   TopLeftX.GetHashCode() ^ TopLeftY.GetHashCode();
        }

        public static bool operator ==(Region left, Region right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(Region left, Region right)
        {
            return !(left == right);
        }

        public bool Contains(Region region)
        {
            if (region is null)
            {
                return false;
            }
            else
            {
                // Y is taken to fall from top to bottom, so a contained box needs a top Y no
                // higher and a bottom Y no lower. Edges count as inside: WorldLatLon contains
                // (-10,10,10,-10) and contains itself.
                return TopLeftX <= region.TopLeftX
                    && BottomRightX >= region.BottomRightX
                    && TopLeftY >= region.TopLeftY
                    && BottomRightY <= region.BottomRightY;
            }
        }

        public Region Clone()
        {
            // A shallow copy is fully independent here because every field is a double.
            return MemberwiseClone() as Region;
        }

        public double Width
        {
            get
            {
                // Abs makes the result independent of corner order: X values 10 and -5 give 15.
                return Math.Abs(TopLeftX - BottomRightX);
            }
            private set { }
        }

        public double Height
        {
            get
            {
                return Math.Abs(TopLeftY - BottomRightY);
            }
            private set { }
        }

        #region IEquatable<Region> Members

        public bool Equals(Region other)
        {
            if (other is null)
            {
                return false;
            }
            else
            {
                // Exact double comparison: values that differ only by rounding are unequal, and a
                // NaN coordinate makes a box unequal to itself.
                return other.BottomRightX == BottomRightX
                    && other.BottomRightY == BottomRightY
                    && other.TopLeftX == TopLeftX
                    && other.TopLeftY == TopLeftY;
            }
        }

        #endregion

        /// <summary>
        /// Returns true of the bounds represent data in lat/lon.
        /// Note: this is an ESTIMATE, it will also return true
        ///       for data in web mercator that is near (0,0)
        /// </summary>
        public bool IsEstimatedLatLon()
        {
            // The limits are the lat/lon ranges widened by 5e-7 (the EPSILON value), so
            // 180.0000003 still counts as longitude.
            return TopLeftX <= 180.0000005 && TopLeftX >= -180.0000005
                && BottomRightX <= 180.0000005 && BottomRightX >= -180.0000005
                && TopLeftY <= 90.0000005 && TopLeftY >= -90.0000005
                && BottomRightY <= 90.0000005 && BottomRightY >= -90.0000005;
        }
    }
}
