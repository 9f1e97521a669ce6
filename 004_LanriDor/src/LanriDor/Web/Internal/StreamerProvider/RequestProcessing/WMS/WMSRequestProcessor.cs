/*
 * Base class for WMS request processors; it declares the two supported versions and shares format
 * handling. HandleError picks one of three error renderings from the exceptions value. These are
 * XML (wrapped in a ServiceExceptionReport for 1.1.1), an image of the requested size showing the
 * message, or an image filled with the background colour. ParseRequestFormat normalizes the Format
 * parameter for error images and for derived processors.
 */
using LanriDor.Settings;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using MemoryStream = System.IO.MemoryStream;
using Bitmap = System.Drawing.Bitmap;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using Graphics = System.Drawing.Graphics;
using Icon = System.Drawing.Icon;
using SolidBrush = System.Drawing.SolidBrush;
using RectangleF = System.Drawing.RectangleF;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WMS
{
    public abstract class WMSRequestProcessor : RequestProcessor
    {
        public static readonly Version Version_1_1_1 = new Version(1, 1, 1);
        public static readonly Version Version_1_3_0 = new Version(1, 3, 0);

        private enum ExceptionFormat
        {
            Xml,
            InImage,
            Blank,
        }

        public WMSRequestProcessor(HttpContext context, Version version, string postBodyString)
            : base(context, version, postBodyString)
        { }

        public override async Task HandleError(StreamerException ex)
        {
            // Only a posted form carries the format; other requests have no form to read.
            ExceptionFormat exceptionFormat = ParseExceptionFormat(Context.Request.HasFormContentType ? (string)Context.Request.Form["exceptions"] : null);

            if (exceptionFormat == ExceptionFormat.Xml)
            {
                Context.Response.ContentType = "text/xml";
                string result = ex.ToXml();
                // Version compares by value here. For 1.1.1 the message is placed in CDATA and
                // each ]]> is split across two sections, so a]]>b is emitted as a]]]]><![CDATA[>b
                // and still reads a]]>b.
                if (Version == Version_1_1_1)
                {
                    Context.Response.ContentType = "application/vnd.ogc.se_xml";
                    result = string.Format(CultureInfo.InvariantCulture, @"
                                <!DOCTYPE ServiceExceptionReport SYSTEM
                                 ""http://schemas.opengis.net/wms/1.1.1/exception_1_1_1.dtd"">
                                    <ServiceExceptionReport version='1.1.1'>
                                        <ServiceException code='{1}'>
                                            <![CDATA[{0}]]>
                                        </ServiceException>
                                    </ServiceExceptionReport>", ex.Message.Replace("]]>", "]]]]><![CDATA[>"), ex.OGCCode);
                }
                await Context.Response.WriteAsync(result);
            }
            else
            {
                int width = 0, height = 0;
                // A missing or non-numeric width or height falls back to 256 pixels.
                if (!int.TryParse((string)Context.Request.Query["width"], out width))
                {
                    width = 256;
                }

                if (!int.TryParse((string)Context.Request.Query["height"], out height))
                {
                    height = 256;
                }

                var img = new Bitmap(width, height);
                var g = Graphics.FromImage(img);

                if (exceptionFormat == ExceptionFormat.InImage)
                {
                    g.FillRectangle(Brushes.White, 0, 0, width, height);

                    var font = new Font(FontFamily.GenericSerif, 10);

                    // The text is drawn in red on a white background, inside a 5-pixel margin.
                    g.DrawString(ex.Message, font, Brushes.Red, new RectangleF(5, 5, width - 5f, height - 5f));
                }
                else
                {
                    // bgcolor follows the WMS 0xRRGGBB form, and Substring(2) drops the 0x prefix.
                    // When it parses, alpha 255 makes the fill opaque, so 0xFF0000 gives solid
                    // red. When it is absent or unparsable, alpha stays 0 and the fill is fully
                    // transparent.
                    var color = 0;
                    var alpha = 0;
                    if (Context.Request.Query["bgcolor"].Count > 0)
                    {
                        if (int.TryParse(Context.Request.Query["bgcolor"].ToString().Substring(2), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out color))
                        {
                            alpha = 255;
                        }
                    }

                    // The inner FromArgb leaves the alpha bits of color at zero for a six-digit
                    // value, and the outer call replaces them with alpha.
                    using (var solidBrush = new SolidBrush(Color.FromArgb(alpha, Color.FromArgb(color)))) 
                    { 
                        g.FillRectangle(solidBrush, 0, 0, width, height); 
                    }
                }

                // Only image/png is written as PNG; any other result, image/mpt included, is
                // encoded as JPEG.
                string format = ParseRequestFormat((string)Context.Request.Query["Format"]);
                if (format == "image/png")
                {
                    Context.Response.ContentType = "image/png";
                    // PNG is encoded into memory and then copied to the body, while JPEG is
                    // written to the body directly.
                    var ms = new MemoryStream();
                    img.Save(ms, ImageFormat.Png);
                    ms.WriteTo(Context.Response.Body);
                }
                else
                {
                    Context.Response.ContentType = "image/jpeg";
                    img.Save(Context.Response.Body, ImageFormat.Jpeg);
                }

                await Task.CompletedTask;
            }
        }

        protected override List<Version> SupportedVersionList
        {
            get
            {
                // A new list is built on each call, so changes a caller makes to it don't affect
                // later calls.
                return new List<Version>(new [] { Version_1_1_1, Version_1_3_0 });
            }
        }

        /// <summary>
        /// Matching is by case-insensitive substring, checked in the order mpt, png, jpeg, so
        /// image/png; mode=8bit still gives image/png. A null format defaults to image/jpeg, and an
        /// unrecognized one throws InvalidFormat.
        /// </summary>
        protected string ParseRequestFormat(string formatString)
        {
            if (formatString != null)
            {
                if (formatString.IndexOf("image/mpt", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    int version = 0;
                    // image/mpt is kept only when the query has v=1; otherwise the request falls
                    // back to PNG.
                    if (int.TryParse((string)Context.Request.Query["v"], out version) && version == 1)
                    {
                        return "image/mpt";
                    }
                    else
                    {
                        return "image/png";
                    }
                }

                if (formatString.IndexOf("image/png", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return "image/png";
                }

                if (formatString.IndexOf("image/jpeg", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return "image/jpeg";
                }

                throw new StreamerException(string.Format(CultureInfo.CurrentCulture, Localization.L._("Streaming_SpecifiedFormatNotSupported"), formatString), "InvalidFormat");
            }

            return "image/jpeg";
        }

        /// <summary>
        /// Uses case-insensitive substring tests, with inimage tested first.
        /// application/vnd.ogc.se_inimage gives InImage and application/vnd.ogc.se_blank gives
        /// Blank. Null or anything else gives Xml.
        /// </summary>
        private ExceptionFormat ParseExceptionFormat(string exceptionFormatString)
        {
            if (exceptionFormatString != null)
            {
                if (exceptionFormatString.IndexOf("inimage", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return ExceptionFormat.InImage;
                }

                if (exceptionFormatString.IndexOf("blank", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    return ExceptionFormat.Blank;
                }
            }

            return ExceptionFormat.Xml;
        }
    }
}
