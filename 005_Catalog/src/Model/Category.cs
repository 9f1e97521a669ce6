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
    }
}
