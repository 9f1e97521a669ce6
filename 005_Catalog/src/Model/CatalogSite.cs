using IxvaTo.Common;
using System;
using Newtonsoft.Json;

namespace Catalog.Model
{
    /// <summary>
    /// This class represent a catalog site, with its name, description,
    /// activation, expiry, session and storage limits and public URL.
    /// </summary>
    [Serializable]
    public class CatalogSite : Entity
    {
        /// <summary>
        /// Gets or sets TheIndexed Site name
        /// </summary>
        public virtual string Name 
        { 
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the site description
        /// </summary>
        public virtual string Description
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets if this site is the default if not provided by the user.
        /// </summary>
        public virtual bool IsDefault
        {
            get;
            set;
        }

        public bool IsActive { get; set; }

        public DateTime ExpireDate { get; set; }

        public bool LimitSessionsFlag { get; set; }

        public long LimitSessionsValue { get; set; }

        public bool LimitStorageFlag { get; set; }

        public long LimitStorageValueMB { get; set; }

        public bool IsTefPlusAllowed
        { get; set; }

        /// <summary>
        /// Flag to allow or not this site to create sessions from Public projects.  Default false
        /// </summary>
        public bool IsPublicProjectAllowed
        { get; set; }

        public DateTime DateCreated { get; set; }
        public long TotalFileSize { get; set; }

        /// <summary>
        /// The public URL of the site.
        /// </summary>
        public string PublicUrl
        {
            // Combine the ServerUrl and the CatalogDatabase Name to get the URL.
            get => CatalogAPI.Instance.ServerPublicAccessUrl.TrimEnd('/', '\\') + "/" + Name;
            // The setter discards any value, so mappers or deserializers can assign it without
            // effect.
            private set { }
        }
    }
}
