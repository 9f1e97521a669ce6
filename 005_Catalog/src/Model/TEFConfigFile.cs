using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Catalog.Model
{
    /// <summary>
    /// Configuration json file for TEF
    /// </summary>
    [Serializable]
    public class TEFConfigFile : Entity
    {
        #region Members

        private string _Name;
        /// <summary>
        /// JObject is not marked serializable, so it is left out of binary serialization;
        /// JsonValueToDB carries the text and the getter rebuilds the object from it.
        /// </summary>
        [NonSerialized]
        private JObject _JsonValue;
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
                return _Name?.Trim();
            }
            set 
            {
                _Name = value?.Trim();
            }
        }

        /// <summary>
        /// The JsonValue stored in DB
        /// </summary>
        protected virtual string JsonValueToDB
        { get; set; }

        /// <summary>
        /// Value of the json
        /// </summary>
        public virtual JObject JsonValue
        {
            get
            {
                // The parsed object is cached, so later changes to JsonValueToDB alone are not
                // seen once JsonValue has been read; JObject.Parse throws on text that is not a
                // JSON object.
                if (_JsonValue == null && JsonValueToDB != null)
                {
                    _JsonValue = JObject.Parse(JsonValueToDB);
                }
                return _JsonValue;
            }
            set
            {
                // Setting null clears the stored text too, so the two fields never disagree after
                // a set.
                _JsonValue = value;
                if (_JsonValue != null)
                {
                    // The text is taken at the moment of the set; changes made to the JObject
                    // afterwards reach the stored column only if JsonValue is set again.
                    JsonValueToDB = _JsonValue.ToString();
                }
                else
                {
                    JsonValueToDB = null;
                }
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
        /// Returns a (shallow) copy of this TEFConfigFile
        /// </summary>
        /// <returns>Shallow copy of the TEFConfigFile</returns>
        public TEFConfigFile Clone()
        {
            // The copy shares the same JObject and Site objects with the original, so changing one
            // changes the other.
            return (TEFConfigFile)MemberwiseClone();
        }
        #endregion

    }
}
