/*
 * Imports raster data through a named TerraBuilder plug: OpenCore loads the file with the plug and
 * caches its geo-coordinates, and the properties then derive bounds, resolution and size from
 * them. Plug return codes go through ThrowExceptionIfError, which turns 1 into a warning and each
 * known negative code into a specific exception type. BuildPreview asks the plug for a 256 by 256
 * preview buffer and turns it into a bitmap, reading imagery as three bytes per pixel and
 * elevation as one float per pixel. The properties depend on _tbPlug and _geoCoordinates, which
 * are set only between OpenCore and CloseCore.
 */
using System;
using System.Drawing;
using Region = Catalog.Model.Region;
using Catalog.Model;
using Catalog.TBImports;
using IxvaTo.Common.Localization;

namespace Catalog.Importer
{
    internal class TerraBuilderSourceAdapter : SourceAdapter
    {
        protected TBPlugWrapper _tbPlug;
        readonly string _plugName;
        TBPlugWrapper.GeoCoordinates _geoCoordinates;

        public string PlugName => _plugName;
    
        public TerraBuilderSourceAdapter(string plugName, SpatialItemType type) : base(type)
        {
            _plugName = plugName;
        }

        protected override void OpenCore(string path)
        {
            // Reopening disposes the previous plug first, so each open starts from a fresh
            // wrapper.
            if (_tbPlug is not null)
            {
                _tbPlug.Dispose();
            }
        
            _tbPlug = new TBPlugWrapper();
        
            // The plug name and the TB type code of the current Type are set before loading;
            // GetTBType throws for any type other than imagery, elevation or raster complex,
            // before any file is read.
            ThrowExceptionIfError(_tbPlug.SetName(_plugName, GetTBType(Type)), ForPublish);
            ThrowExceptionIfError(_tbPlug.LoadFile(path), ForPublish);
            // The geo-coordinates are read once here and cached; BoundingBox, UppX, UppY and the
            // elevation preview all use this snapshot.
            _geoCoordinates = _tbPlug.GetGeo();
        }

        protected override void CloseCore()
        {
            if (_tbPlug is not null)
            {
                _tbPlug.Dispose();
            }

            // Both fields are reset so that a later open starts clean; properties read after
            // closing fail on the null fields.
            _tbPlug = null;
            _geoCoordinates = null;
        }

        /// <summary>
        /// 0 returns normally, 1 raises a WarningException, and each listed negative code raises
        /// its own exception type; any other value, such as 2 or -10, matches no case and returns
        /// as if it succeeded. forPublish changes only the message for -9.
        /// </summary>
        protected static void ThrowExceptionIfError(int res, bool forPublish = false)
        {
            switch (res)
            {
                case 1:
                    throw new System.ComponentModel.WarningException(Localization.L._("Import_TemporaryData"));
                case 0:
                    return;
                case -1:
                    throw new Exception(Localization.L._("Import_GeneralError"));
                case -2:
                    //Unable to open the file.
                    throw new System.IO.IOException(Localization.L._("Import_CanNotOpenFile"));
                case -3:
                    //The data has the wrong format.
                    throw new FormatException(Localization.L._("Import_WrongFormat"));
                case -4:
                    //Unable to read the file.
                    throw new System.IO.IOException(Localization.L._("Import_CanNotReadFile"));
                case -5:
                    //Unable to convert the file using this plug-in.
                    throw new InvalidOperationException(Localization.L._("Import_CanNotConvertFile"));
                case -6:
                    //This operation is not supported by the plug-in.
                    throw new NotSupportedException(Localization.L._("Import_NotSupported"));
                case -7:
                    //This level is not defined.
                    throw new InvalidOperationException(Localization.L._("Import_InvalidLevel"));
                case -8:
                    throw new InvalidOperationException(Localization.L._("Import_SourceHasChanged"));
                case -9:
                    throw new InvalidOperationException(forPublish
                        ? Localization.L._("Publish_SecuredMPT")
                        : Localization.L._("Import_SecuredMPT"));
                case -100: //TBPLUG_ERROR_OUT_OF_MEMORY
                    throw new InsufficientMemoryException();
                case -999: //TBPLUG_ERROR_OPERATION_CANCELED
                    throw new System.OperationCanceledException();
            }
        }

        /// <summary>
        /// The same code is both the TerraBuilder type and, in BuildPreview, the number of bytes
        /// per preview pixel; RasterComplex shares code 3 with imagery.
        /// </summary>
        public static int GetTBType(SpatialItemType type)
        {
            switch (type)
            {
                case SpatialItemType.Imagery:
                    return 3;
                case SpatialItemType.Elevation:
                    return 4;
                case SpatialItemType.RasterComplex:
                    return 3;
                default:
                    throw new NotSupportedException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            Localization.L._("TBSourceAdapter_TypeNotSupported"),
                            type));
            }
        }

        public override long Height => _tbPlug.GetHeight();
        public override long Width => _tbPlug.GetWidth();

        public override Region BoundingBox
        {
            get
            {
                // With a top-left corner and pixel size, the box extends right and down from it:
                // Left 100, Top 500, Width 200, MppX 0.5, Height 100 and MppY 0.5 give right 200
                // and bottom 450.
                if ((_geoCoordinates.State & (GeoCoordinatesState.Position1 |
                                              GeoCoordinatesState.MPP)) == (GeoCoordinatesState.Position1 |
                                                                            GeoCoordinatesState.MPP))
                {
                    return new Region(_geoCoordinates.Left, 
                        _geoCoordinates.Top,
                        _geoCoordinates.Left + this.Width * _geoCoordinates.MppX,
                        _geoCoordinates.Top - this.Height * _geoCoordinates.MppY);
                }
                // With the bottom-right corner and pixel size, the box is extended left and up
                // from Right and Bottom instead.
                if ((_geoCoordinates.State & (GeoCoordinatesState.Position2 |
                                              GeoCoordinatesState.MPP)) == (GeoCoordinatesState.Position2 |
                                                                            GeoCoordinatesState.MPP))
                {
                    return new Region(_geoCoordinates.Right - Width * _geoCoordinates.MppX,
                        _geoCoordinates.Bottom + Height * _geoCoordinates.MppY,
                        _geoCoordinates.Right,
                        _geoCoordinates.Bottom);
                }
                // Without pixel size but with Position2, all four edges are read directly from the
                // coordinates.
                if ((_geoCoordinates.State & GeoCoordinatesState.Position2) == GeoCoordinatesState.Position2)
                {
                    return new Region(_geoCoordinates.Left, 
                        _geoCoordinates.Top,
                        _geoCoordinates.Right,
                        _geoCoordinates.Bottom);
                }
                // Null when none of these flag combinations is set, so callers must handle a
                // missing box.
                return null;
            }
        }

        public override string Description => string.Empty;
        public override string ProjectionWellKnownText => _tbPlug.GetProjection();

        public override double UppX
        {
            get
            {
                if ((_geoCoordinates.State & GeoCoordinatesState.MPP) == GeoCoordinatesState.MPP)
                {
                    return _geoCoordinates.MppX;
                }
                // Without an MPP value, the resolution is the extent divided by the pixel count;
                // because this is double division, a zero width yields infinity or NaN rather than
                // an exception.
                return (_geoCoordinates.Right- _geoCoordinates.Left)/Width;
            }
        }
    
        /// <summary>
        /// Mirrors UppX, falling back to Top minus Bottom divided by Height.
        /// </summary>
        public override double UppY
        {
            get
            {
                if ((_geoCoordinates.State & GeoCoordinatesState.MPP) == GeoCoordinatesState.MPP)
                {
                    return _geoCoordinates.MppY;
                }
                return (_geoCoordinates.Top- _geoCoordinates.Bottom)/Height;
            }
        }
    
        public override bool IsMonochrome => _tbPlug.IsMonochrome();

        public override Image BuildPreview()
        {
            // Only raster types have a preview; other types return null without calling the plug.
            if (Type != SpatialItemType.Elevation && 
                Type != SpatialItemType.Imagery &&
                Type != SpatialItemType.RasterComplex)
                return null;
        
            int size = GetTBType(Type);
        
            // 65536 is 256 times 256 pixels, multiplied by the bytes per pixel: 3 for imagery and
            // raster complex, 4 for elevation.
            byte[] data = new byte[65536 * size];
        
            // Called without forPublish, so a -9 code gets the import message.
            ThrowExceptionIfError(_tbPlug.GeneratePreview(data));

            return BuildBitmap(data, size);
        }
    
        private Image BuildBitmap(byte[] data, int valueSize)
        {
            int size = 256;
            Bitmap result = new Bitmap(size, size);
            for (int j = 0; j < size; ++j)
            {
                for (int i = 0; i < size; ++i)
                {
                    // Row-major offset: pixel (i, j) starts at (j*256+i) times the bytes per
                    // pixel, so (1, 1) with 3 bytes starts at offset 771.
                    int index = (j * size + i) * valueSize;
                    if (Type == SpatialItemType.Elevation)
                    {
                        result.SetPixel(i, j, BuildElevationColor(data, index));
                    }
                    else
                    {
                        result.SetPixel(i, j, BuildImageryColor(data,  index));
                    }
                }
            }
            return result;
        }

        private static Color BuildImageryColor(byte[] data, int index)
        {
            // Bytes are read in blue, green, red order, so data[index+2] becomes the red channel.
            return Color.FromArgb(data[index + 2], data[index + 1], data[index]);
        }

        private Color BuildElevationColor(byte[] data, int index)
        {
            // The float at index is clamped to the range from ValMinimum to ValMaximum, normalized
            // to 0..1, scaled by 1530, truncated and taken modulo 255, so the gray level cycles
            // six times across the range: a normalized 0.1 gives 153, while 0.5 and 1.0 both give
            // 0.
            var val = Math.Abs((int)(((Math.Min(Math.Max(BitConverter.ToSingle(data, index), _geoCoordinates.ValMinimum),_geoCoordinates.ValMaximum) - 
                                       _geoCoordinates.ValMinimum)/(_geoCoordinates.ValMaximum-_geoCoordinates.ValMinimum))
                                     * 255 *6 )%255) ;
            return Color.FromArgb(val, val, val);
        }
    }
}
