using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Specialized;
using SerializationException = System.Runtime.Serialization.SerializationException;
using System.Runtime.Serialization;
using System.Globalization;

namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// Serializable <see cref="StringDictionary"/>
    /// </summary>
    /// <typeparam name="TValue">The type of the value.</typeparam>
    [Serializable]
    [XmlRoot("stringDictionary")]
    public class SerializableStringDictionary<TValue> : SerializableDictionary<string, TValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableStringDictionary&lt;TValue&gt;"/> class.
        /// </summary>
        public SerializableStringDictionary()
            : base(StringComparer.CurrentCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="dictionary"></param>
        public SerializableStringDictionary(SerializableStringDictionary<TValue> dictionary)
            : base(dictionary, StringComparer.CurrentCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Formats all keys except the excluded one as a comma separated list of quoted strings
        /// </summary>
        /// <returns>formated keys</returns>
        public string KeysAsJSArray(string keyToExclude)
        {
            // Keys are quoted but never escaped, so a key containing a double quote yields
            // malformed output.
            string keys = string.Empty;
            foreach (string key in this.Keys)
            {
                // The excluded key is compared ignoring case, matching the dictionary's own key
                // comparer.
                if (!key.Equals(keyToExclude, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Every key is written with a leading comma, and the first comma is removed
                    // afterwards.
                    keys += string.Format(CultureInfo.CurrentCulture, ",\"{0}\"", key);
                }
            }

            if (keys.Length > 0)
            {
                // Drops the leading comma: keys "a" and "b" give "\"a\",\"b\"". If no keys are
                // left, an empty string is returned.
                return keys.Substring(1);
            }
            else
            {
                return string.Empty;
            }
        }

    }

    /// <summary>
    /// Serializable dictionary keyed by <see cref="Guid"/>
    /// </summary>
    /// <typeparam name="TValue">The type of the value.</typeparam>
    [Serializable]
    [XmlRoot("stringDictionary")]
    public class SerializableGuidDictionary<TValue> : SerializableDictionary<Guid, TValue>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableGuidDictionary&lt;TValue&gt;"/> class.
        /// </summary>
        public SerializableGuidDictionary()
        {
        }
    }
}
