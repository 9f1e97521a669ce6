/*
 * Reads metadata for 3DML, 3DMP and XML files by running CommandHandler3DML on the path during
 * OpenCore and storing its key-value output in Data. Each overridden property looks up its key in
 * Data and falls back to the base implementation when the key is absent. Data is assigned only in
 * OpenCore, so the properties need a successful open first. Type is not fixed by the constructor
 * but is derived from the opened file's extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Catalog.Model;
using Catalog4;
using IxvaTo.Common.Localization;

namespace Catalog.Importer
{
    class ThreeDMLSourceAdapter : SourceAdapter
    {
        private Dictionary<string, string> Data { get; set; }
        public ThreeDMLSourceAdapter() :
            base(SpatialItemType.Unsupported)
        {
        }

        protected override void OpenCore(string path)
        {
            // The base open runs first, and then the handler runs on the same path.
            base.OpenCore(path);
            CommandHandler3DML commandHandler = new CommandHandler3DML(path);
            Data = commandHandler.Execute();
        }

        
        public override string ProjectionWellKnownText
        {
            get
            {
                if (Data.ContainsKey("Projection"))
                {
                    return Data["Projection"];
                }

                return base.ProjectionWellKnownText;
            }
        }

        public override Guid GuidId
        {
            get
            {
                if (Data.ContainsKey("Guid"))
                {
                    // The stored string must be in a format that Guid accepts; otherwise the
                    // constructor throws FormatException.
                    return new Guid(Data["Guid"]);
                }
                return base.GuidId;
            }
        }

        public override SpatialItemType Type
        {
            get
            {
                // The extension is lower-cased with the invariant culture, so .3DML and .3dml map
                // alike; any other extension throws, and so does BoundingBox, because it reads
                // Type.
                switch (Path.GetExtension(OpenedFilePath).ToLowerInvariant())
                {
                    case ".3dml":
                        return SpatialItemType.Mesh3DML;
                    case ".3dmp":
                        return SpatialItemType.CityBuilderProject;
                    case ".xml":
                        return SpatialItemType.MeshPhotoMesh;
                    default:
                        throw new NotSupportedException(
                            string.Format(CultureInfo.CurrentCulture, "Failed to determine type for {0}", 
                            OpenedFilePath));
                }
            }
        }

        public override string Description
        {
            get
            {
                if (Data.ContainsKey("Description"))
                {
                    return Data["Description"];
                }
                return base.Description;
            }
        }

        public override Region BoundingBox
        {
            get
            {
                // City builder projects take their box from the X and Y values.
                if (Type == SpatialItemType.CityBuilderProject)
                {
                    if (Data.ContainsKey("MinX") &&
                        Data.ContainsKey("MinY") &&
                        Data.ContainsKey("MaxX") &&
                        Data.ContainsKey("MaxY"))
                    {
                        // Values are parsed with the invariant culture, so they must use a dot as
                        // the decimal separator; if any key of the chosen axis pair is missing,
                        // the base box is returned.
                        return new Region(
                            double.Parse(Data["MinX"], CultureInfo.InvariantCulture), double.Parse(Data["MaxY"], CultureInfo.InvariantCulture),
                            double.Parse(Data["MaxX"], CultureInfo.InvariantCulture), double.Parse(Data["MinY"], CultureInfo.InvariantCulture));
                    }
                }
                else if (Data.ContainsKey("MinX") &&
                    Data.ContainsKey("MinZ") &&
                    Data.ContainsKey("MaxX") &&
                    Data.ContainsKey("MaxZ"))
                {
                    // All other types use X and Z, with MaxZ as the top edge and MinZ as the
                    // bottom edge.
                    return new Region(
                        double.Parse(Data["MinX"], CultureInfo.InvariantCulture), double.Parse(Data["MaxZ"], CultureInfo.InvariantCulture),
                        double.Parse(Data["MaxX"], CultureInfo.InvariantCulture), double.Parse(Data["MinZ"], CultureInfo.InvariantCulture));
                }
                return base.BoundingBox;
            }
        }

        public override string CacheFileName
        {
            get
            {
                // OutputPath, when present, is returned as the cache file name.
                if (Data.ContainsKey("OutputPath"))
                {
                    return Data["OutputPath"];
                }
                return base.CacheFileName;
            }
        }

        public override double UppX
        {
            get
            {
                // UppX and UppY both come from the single BestResolution entry.
                if (Data.ContainsKey("BestResolution"))
                {
                    return double.Parse(Data["BestResolution"], CultureInfo.InvariantCulture);
                }

                return base.UppX;
            }
        }

        public override double UppY
        {
            get
            {
                if (Data.ContainsKey("BestResolution"))
                {
                    return double.Parse(Data["BestResolution"], CultureInfo.InvariantCulture);
                }

                return base.UppY;
            }
        }

        public override string TagsString
        {
            get
            {
                if (Data.ContainsKey("Tags"))
                {
                    return Data["Tags"];
                }
                return base.TagsString;
            }
        }
    }
}
