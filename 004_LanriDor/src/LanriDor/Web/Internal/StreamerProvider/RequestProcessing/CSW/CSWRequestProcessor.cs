/*
 * Base for catalog request processors. It declares 2.0.2 as the only supported version and gives
 * subclasses OutputApplicationData, which serializes a result object with BinaryFormatter into
 * memory and writes the bytes to the response as application/catalogdata.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using LanriDor.Settings;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    public abstract class CSWRequestProcessor : RequestProcessor
    {
        public static readonly Version Version_2_0_2 = new Version(2, 0, 2);
        /// <summary>
        /// This is declared after Version_2_0_2 because static initializers run in text order;
        /// moved above it, the list would hold null.
        /// </summary>
        private static System.Collections.Generic.List<Version> _supportedVersions = new System.Collections.Generic.List<Version>(new Version[] { Version_2_0_2 });

        protected override List<Version> SupportedVersionList { get { return _supportedVersions; } }

        public CSWRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString) { }

        protected async Task OutputApplicationData(object result)
        {
            var binFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            Context.Response.ContentType = "application/catalogdata";
            byte[] bytes = new byte[0];
            using (var stream = new System.IO.MemoryStream())
            {
                // Serialization finishes in memory before any byte is written, so a failure here
                // leaves the body empty even though the content type is already set.
                binFormatter.Serialize(stream, result);
                bytes = stream.ToArray();
            }

            await Context.Response.Body.WriteAsync(bytes);
        }
    }
}
