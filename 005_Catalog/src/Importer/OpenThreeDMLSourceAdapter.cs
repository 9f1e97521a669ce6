/*
 * Adapter for items described by a JSON info document fetched through the static SLMC_GetInfo
 * delegate, which must be assigned before OpenCore runs. OpenCore parses the returned ASCII text
 * into Data. Most properties read one key from Data, returning the value when present and
 * otherwise deferring to the SourceAdapter base. Those properties index Data directly and need a
 * successful OpenCore first. Type ignores Data and looks only at the opened path's extension.
 * SLMCType and IsVirtualLayer catch every error and answer null or false.
 */
using Catalog.Model;
using Newtonsoft.Json.Linq;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Catalog.Importer
{
   public class OpenThreeDMLSourceAdapter : SourceAdapter
   {
      /// <summary>
      /// Static hook shared by all instances; OpenCore passes the path and 0 and reads DataAsASCII
      /// from the response.
      /// </summary>
      public delegate TaskResponseDetails SLMC_GetInfo_Delegate(string source, int param);
      public static SLMC_GetInfo_Delegate SLMC_GetInfo;

      private JObject Data { get; set; }

      public OpenThreeDMLSourceAdapter()
         : base(SpatialItemType.Unsupported)
      { }

      protected override void OpenCore(string path)
      {
         // Every failure is rethrown as one localized exception with the original as its inner
         // exception. This covers an unassigned delegate, a failed call, invalid JSON, or the null
         // check below.
         try
         {
            var res = SLMC_GetInfo(path, 0);
            Data = JObject.Parse(res.DataAsASCII);
            if (Data == null)
            {
               throw new Exception(Localization.L._("SourceAdapter_O3DML_SLMC_GetInfo_Failed"));
            }
         }
         catch (Exception ex)
         {
            throw new Exception(Localization.L._("SourceAdapter_O3DML_SLMC_GetInfo_Failed"), ex);
         }
      }

      public override string ProjectionWellKnownText
      {
         get
         {
            // A missing or empty wkt value falls back to the base projection.
            var wkt = Data["wkt"]?.ToString();
            if (!string.IsNullOrEmpty(wkt))
            {
               return wkt;
            }

            return base.ProjectionWellKnownText;
         }
      }

      public override Guid GuidId
      {
         get
         {
            try
            {
               // A missing guid key gives null, which TryParse rejects, so the base GuidId is
               // used.
               var guid = Data["guid"]?.ToString();
               Guid result = Guid.Empty;
               if (Guid.TryParse(guid, out result))
               {
                  return result;
               }
            }
            catch{}
            return base.GuidId;
         }
      }

      public override SpatialItemType Type
      {
         get
         {
            // The extension is compared case-insensitively, so a .O3DML path also qualifies. Any
            // other extension throws NotSupportedException.
            if (Path.GetExtension(OpenedFilePath).ToLowerInvariant() == ".o3dml")
            {
               return SpatialItemType.Open3DML;
            }

            throw new NotSupportedException(
                string.Format(CultureInfo.CurrentCulture, "Failed to determine type for {0}", OpenedFilePath)
               );
         }
      }

      public override string Description
      {
         get
         {
            var description = Data["description"]?.ToString();
            if (!string.IsNullOrEmpty(description))
            {
               return description;
            }

            return base.Description;
         }
      }

      public override Region BoundingBox
      {
         get
         {
            // bbox must hold exactly six numbers. Elements 0, 1, 3 and 4 are read as min X, min Y,
            // max X, max Y, and elements 2 and 5 are skipped. Example: [10, 20, 0, 30, 40, 5]
            // gives Region(10, 40, 30, 20).
            var values = Data["bbox"]?.Values<double>();
            if (values == null)
            {
               return base.BoundingBox;
            }

            if (values.Count() != 6)
            {
               return base.BoundingBox;
            }

            var xMin = values.ElementAt(0);
            var yMin = values.ElementAt(1);
            var xMax = values.ElementAt(3);
            var yMax = values.ElementAt(4);

            return new Region(xMin, yMax, xMax, yMin);
         }
      }

      public override string CacheFileName
      {
         get
         {
            return base.CacheFileName;
         }
      }

      public override double UppX
      {
         get
         {
            // Both axes use the same bestResolution value. It is parsed with the invariant
            // culture, so 0.5 reads as one half on any locale. A missing or unparsable value falls
            // back to the base.
            var bestResolution = Data["bestResolution"]?.ToString() ?? "";

            double upp = 0;
            if (double.TryParse(bestResolution, NumberStyles.Any, CultureInfo.InvariantCulture, out upp))
            {
               return upp;
            }

            return base.UppX;
         }
      }

      public override double UppY
      {
         get
         {
            var bestResolution = Data["bestResolution"]?.ToString() ?? "";

            double upp = 0;
            if (double.TryParse(bestResolution, NumberStyles.Any, CultureInfo.InvariantCulture, out upp))
            {
               return upp;
            }

            return base.UppY;
         }
      }

      public override string TagsString
      {
         get
         {
            // Any JSON value is accepted; a non-string token such as an array comes back as its
            // JSON text.
            var tags = Data["tags"]?.ToString();
            if (!string.IsNullOrEmpty(tags))
            {
               return tags;
            }

            return base.TagsString;
         }
      }

      public string SLMCType
      {
         get
         {
            try
            {
               if (Data == null)
                  return null;

               // Each key is looked up in lowercase first, then capitalized, both for format and
               // for its type; format must be a JSON object.
               var format = (Data["format"] ?? Data["Format"]);
               if (format != null && format.Type == JTokenType.Object)
               {
                  var formatObject = (JObject)format;
                  var type = formatObject["type"]?.ToString() ?? formatObject["Type"]?.ToString();
                  if (!string.IsNullOrEmpty(type))
                  {
                     return type;
                  }
               }
            }
            catch { }
            return null;
         }
      }

      public bool IsVirtualLayer
      {
         get
         {
            try
            {
               if (Data == null)
                  return false;

               // True only when format.extensionsUsed is an array holding the exact virtual-layer
               // marker string. A format that is not an object makes the indexer throw, and the
               // catch turns that into false.
               if (Data["format"]?["extensionsUsed"] is JArray extensionsUsed)
               {
                  return extensionsUsed.Any(e => (string)e == "SKYLINE_VirtualLayer");
               }
            }
            catch { }
            return false;
         }
      }

      /// <summary>
      /// Returns the parsed document itself, so a caller's changes show up in every property that
      /// reads Data.
      /// </summary>
      public JObject GetInfo()
      {
         return Data;
      }
   }
}
