using System;


namespace Catalog.Model
{
    /// <summary>
    /// Configuration json file for TE4W, STK, STKWeb
    /// </summary>
    [Serializable]
    public class TE4WConfigFile : Entity
    {
        #region Members

        private string _Name;
        private string _XmlValue;
        private DateTime? _CreatedAt;
        private DateTime? _ModifiedAt;


        #endregion
        #region Basic properties
        /// <summary>
        /// Gets or sets the Site.
        /// </summary>
        public virtual CatalogSite Site
        { get; set; }

        /// <summary>
        /// Naming field for internal use.
        /// </summary>
        public virtual string Name
        {
            get
            {
                // Trimming on both get and set means a name with leading or trailing spaces reads
                // back without them, e.g. " base " becomes "base".
                return _Name?.Trim();
            }
            set
            {
                _Name = value?.Trim();
            }
        }

        /// <summary>
        /// The XmlValue stored in DB
        /// </summary>
        protected virtual string XmlValueToDB
        { get; set; }

        /// <summary>
        /// Value of the json
        /// </summary>
        public virtual string XmlValue
        {
            get
            {
                // The getter always refreshes the cached field from XmlValueToDB, so a value
                // written straight to the stored column wins over the last value set here.
                _XmlValue = XmlValueToDB;
                return _XmlValue;
            }
            set
            {
                _XmlValue = value;
                // The setter writes through to the stored column, so both fields always hold the
                // same string after a set.
                XmlValueToDB = _XmlValue;
            }
        }

        /// <summary>
        /// salt used for encryption/decryption
        /// </summary>
        public virtual string EncryptionSalt
        { get; set; }

        /// <summary>
        /// whether this is a base-level configuration
        /// </summary>
        public virtual bool IsBaseConfig
        { get; set; }

        /// <summary>
        /// Created date.
        /// </summary>
        public virtual DateTime? CreatedAt
        {
            get
            {
                // A missing timestamp is filled with the current UTC time on first read and then
                // kept, so two reads of a new object return the same value.
                if (!_CreatedAt.HasValue)
                {
                    _CreatedAt = DateTime.UtcNow;
                }
                return _CreatedAt;
            }
            set
            {
                _CreatedAt = value;
            }
        }

        /// <summary>
        /// Modified date.
        /// </summary>
        public virtual DateTime? ModifiedAt
        {
            get
            {
                // As with CreatedAt, the first read stamps the current UTC time; the value does
                // not change on later edits unless it is set.
                if (!_ModifiedAt.HasValue)
                {
                    _ModifiedAt = DateTime.UtcNow;
                }
                return _ModifiedAt;
            }
            set
            {
                _ModifiedAt = value;
            }
        }

        /// <summary>
        /// Returns a (shallow) copy of this TE4WConfigFile
        /// </summary>
        /// <returns>Shallow copy of the TE4WConfigFile</returns>
        public TE4WConfigFile Clone()
        {
            // The copy shares the same Site object with the original.
            return (TE4WConfigFile)MemberwiseClone();
        }
        #endregion

    }


}
