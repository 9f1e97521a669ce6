using System;
using System.Web;

namespace Catalog.Model
{
    /// <summary>
    /// A layer category of a site. Its Path holds the URL-encoded names from the root down,
    /// joined by backslashes.
    /// </summary>
    [Serializable]
    public class Category : Entity
    {
        public virtual CatalogSite Site { get; set; }

        /// <summary>
        /// The encoded path, e.g. "Maps\Old+Roads".
        /// </summary>
        public virtual string Path { get; set; }

        /// <summary>
        /// The position among its sibling categories.
        /// </summary>
        public virtual double OrderValue { get; set; }

        /// <summary>
        /// The path of the parent category, or null for a root category.
        /// </summary>
        public virtual string ParentPath
        {
            get
            {
                int index = Path?.LastIndexOf('\\') ?? -1;
                return index < 0 ? null : Path.Substring(0, index);
            }
        }

        /// <summary>
        /// The category's own name, decoded.
        /// </summary>
        public virtual string NameDecoded => Path == null ? null : HttpUtility.UrlDecode(Path.Substring(Path.LastIndexOf('\\') + 1));

        /// <summary>
        /// The decoded name, escaped for an XML attribute.
        /// </summary>
        public virtual string NameForXmlAttribute => GetNameForXmlAttribute(NameDecoded);

        /// <summary>
        /// The path with each name decoded, escaped for an XML attribute.
        /// </summary>
        public virtual string PathDecodedForXmlAttribute =>
            Path == null ? null : GetNameForXmlAttribute(string.Join("\\", Array.ConvertAll(Path.Split('\\'), DecodeCategoryName)));

        /// <summary>
        /// A category name as the paths hold it (URL-encoded), decoded.
        /// </summary>
        public static string DecodeCategoryName(string name) => HttpUtility.UrlDecode(name);

        /// <summary>
        /// The text escaped for an XML attribute (either quote).
        /// </summary>
        public static string GetNameForXmlAttribute(string name) => System.Security.SecurityElement.Escape(name);
    }
}
