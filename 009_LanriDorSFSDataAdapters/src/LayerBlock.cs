/*
 * Axis-aligned rectangle with x1/y1 as the top-left and x2/y2 as the bottom-right corner, so x1 ≤
 * x2 and y1 ≥ y2, plus a lat/lon flag. The flag is given explicitly or inferred on first read from
 * whether every corner lies within ±180 by ±90. Containment, intersection and equality all allow
 * an EPSILON tolerance. Union, intersection and zoom level are derived from these corners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using ThreeDML.FeatureLayer;
using System.Xml.Serialization;
using System.Globalization;
using LanriDor.SFSDataAdapters.Filter;
namespace LanriDor.SFSDataAdapters
{
	[System.Serializable]
  [DebuggerDisplay("{x1} {y1} {x2} {y2}")]
  [SuppressMessage("Microsoft.Usage", "CA2225:OperatorOverloadsHaveNamedAlternates")]
	public class LayerBlock
	{

    /// <summary>
    /// Tolerance shared by the containment, intersection, equality and lat/lon range tests.
    /// </summary>
    const double EPSILON = 0.0000005;

    public double x1;
    public double y1;
    public double x2;
    public double y2;
    bool? _isLatLon = null;
    public const double EARTH_RADIUS = 6378137d;

    public LayerBlock(double x1, double y1, double x2, double y2, bool isLatlon) : this(x1, y1, x2, y2)
		{
			this._isLatLon = isLatlon;
		}
    /// <summary>
    /// Normalizes any two opposite corners. For example, (10, 2, 4, 8) is stored as x1=4, y1=8,
    /// x2=10, y2=2. The lat/lon flag is left unset, so it is inferred later.
    /// </summary>
    [Obsolete("Don't use this overload. You better set latlon property explicitly.")]
    public LayerBlock(double x1, double y1, double x2, double y2) 
		{
      this.x1 = Math.Min(x1, x2);
      this.y1 = Math.Max(y1, y2);
      this.x2 = Math.Max(x1, x2);
      this.y2 = Math.Min(y1, y2);
		}

    public LayerBlock(LayerBlock block) : this (block.x1, block.y1, block.x2, block.y2, block.IsLatLon){}

    /// <summary>
    /// Leaves all corners at 0 and the flag unset.
    /// </summary>
    [Obsolete("You shouldn't use this overload in order to make sure that layer block coordinates are always remain x1 < x2 and y1>y2. This method left to allow for XMLSerialization only")]
    public LayerBlock(){}
		#region Main Methods

		/// <summary>
		/// Inclusive containment, with edges within EPSILON of this block's edges still counted as
		/// inside.
		/// </summary>
		public bool IsContain(LayerBlock block)
		{
			if (block == null)
				return false;
			return block.x1 >= this.x1 - EPSILON &&
				block.x2 <= this.x2 + EPSILON &&
				block.y1 <= this.y1 + EPSILON &&
				block.y2 >= this.y2 - EPSILON;
		}

    /// <summary>
    /// Blocks that only touch count as intersecting. The tolerance is applied to both blocks, so
    /// gaps up to 2 × EPSILON still count.
    /// </summary>
    public bool IsIntersect(LayerBlock block)
		{
			if (block == null)
				return false;
			return block.x1 - EPSILON <= this.x2 + EPSILON &&
				   block.x2 + EPSILON >= this.x1 - EPSILON && 
				   block.y1 + EPSILON >= this.y2 - EPSILON &&
				   block.y2 - EPSILON <= this.y1 + EPSILON;
		}
    /// <summary>
    /// Non-overlapping blocks yield a 0,0,0,0 block rather than null. The result keeps this block's
    /// lat/lon flag.
    /// </summary>
    public LayerBlock Intersect(LayerBlock layerBlock)
    {
      if (layerBlock == null)
        throw new ArgumentNullException("layerBlock");
      if (IsIntersect(layerBlock))
      {
        return new LayerBlock(Math.Max(x1, layerBlock.x1),
                            Math.Min(y1, layerBlock.y1),
                            Math.Min(x2, layerBlock.x2),
                            Math.Max(y2, layerBlock.y2),IsLatLon);
      }
      else
        return new LayerBlock(0, 0, 0, 0, IsLatLon);
    }
    /// <summary>
    /// Takes log2 of the world extent over the larger side, rounded and clamped to 0–23. The world
    /// extent is 360 degrees for lat/lon and 40075000 otherwise. For example, 1 degree gives
    /// log2(360) ≈ 8.49 → 8, and 1000 units gives log2(40075) ≈ 15.29 → 15.
    /// </summary>
    public int Level
    {
      get
      {
        var r = Math.Max(Width, Height);
        var rateB = IsLatLon ? 360 : 40075000d;
        return Math.Max(Math.Min((int)Math.Round(Math.Log(rateB / r,2)), 23), 0);
      }
    }
    public double Square
    {
        get
        {
            return Width * Height;
        }
    }
    /// <summary>
    /// The inferred value is cached on first read, so later changes to the corner fields do not
    /// update it. The setter replaces it outright.
    /// </summary>
    public bool IsLatLon
    {
      get
      {
        if (!this._isLatLon.HasValue)
          this._isLatLon = this.x1 <= 180 + EPSILON && this.x1 >= -180 - EPSILON
                        && this.y1 <= 90 + EPSILON && this.y1 >= -90 - EPSILON
                        && this.x2 <= 180 + EPSILON && this.x2 >= -180 - EPSILON
                        && this.y2 <= 90 + EPSILON && this.y2 >= -90 - EPSILON;
        return this._isLatLon.Value;
      }
      set
      {
        _isLatLon = value;
      }
    }
    public double Width
    {
      get
      {
        return Math.Abs(this.x1 - this.x2);
      }
    }
    public double Height
    {
      get
      {
        return Math.Abs(this.y1 - this.y2);
      }
    }

    /// <summary>
    /// Smallest block covering both. The lat/lon flag comes from this block.
    /// </summary>
    public LayerBlock Combine(LayerBlock layerBlock)
    {
      if (layerBlock == null)
        throw new ArgumentNullException("layerBlock");
      return new LayerBlock(Math.Min(x1, layerBlock.x1),
                            Math.Max(y1, layerBlock.y1),
                            Math.Max(x2, layerBlock.x2),
                            Math.Min(y2, layerBlock.y2),
                            IsLatLon);
    }
    #endregion Main Methods
    #region Operators

		public override string ToString()
		{
      return this.x1.ToString(CultureInfo.InvariantCulture) + " " + 
              this.y1.ToString(CultureInfo.InvariantCulture) + " " + 
              this.x2.ToString(CultureInfo.InvariantCulture) + " " + 
              this.y2.ToString(CultureInfo.InvariantCulture) + (IsLatLon ? " latlon" : " nonlatlon");
    }

		/// <summary>
		/// Corners match within EPSILON and the lat/lon flags must be equal. Two nulls are equal.
		/// </summary>
		public static bool operator ==(LayerBlock left, LayerBlock right)
		{
      if (object.Equals(left, null) && object.Equals(right, null))
        return true;
      if (object.Equals(left, null))
        return false;
      if (object.Equals(right, null))
        return false;
			return Math.Abs(left.x1 - right.x1) <= EPSILON &&
             Math.Abs(left.x2 - right.x2) <= EPSILON &&
             Math.Abs(left.y1 - right.y1) <= EPSILON &&
             Math.Abs(left.y2 - right.y2) <= EPSILON &&
                     left.IsLatLon == right.IsLatLon;
		}

		public static bool operator !=(LayerBlock left, LayerBlock right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return this == (obj as LayerBlock);
		}

		public override int GetHashCode()
		{
			return this.ToString().GetHashCode();
		}
		#endregion Operators

    #region Static 

    /// <summary>
    /// Returns null for an empty list. For a single item it returns that same instance, not a copy.
    /// </summary>
    public static LayerBlock Combine(List<LayerBlock> list)
    {
      if (list.Count == 0)
        return null;
      var result = list[0];
      for (int i = 1; i < list.Count; ++i)
      {
        result = result.Combine(list[i]);
      }
      return result;
    }

    /// <summary>
    /// Meters per unit along x at latitude y: cos(y) × 111111.111111, so 60° gives about 55555.56.
    /// Latitude is clamped just inside ±90 to keep the factor above zero. Non-lat/lon data returns
    /// 1.
    /// </summary>
    public static double UppToMeterRatioX(double y, bool isLatLon)
    {
      if (isLatLon)
        return Math.Cos(ToRadians(Math.Max(-89.999999, Math.Min(y, 89.999999)))) * 111111.111111;
      return 1;
    }

    public static double UppToMeterRatioY(bool isLatLon)
    {
      if (isLatLon)
        return 111111.111111;
      return 1;
    }

    static double ToRadians(double degree)
    {
      return (degree * Math.PI) / 180.0;
    }
    #endregion Static
  }
}
