/*
 * Translates filter vocabulary into catalog vocabulary. The indexer maps a property name to a
 * catalog field name. The two id methods convert in both directions between URN identifiers and
 * short numeric catalog ids. Every lookup ignores case and returns its input unchanged when no
 * entry matches.
 */
using System;
using System.Collections.Generic;

namespace LanriDor.SFSDataAdapters.Filter
{
    public class FilterToCatalogMapper
    {
        private static Dictionary<string, string> _propertiesMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase){
                           {"identifier", "id"},
                           {"modified", "modifyDate"},
                           {"date", "createDate"},
                           {"abstract", "description"},
                           {"description", "description"},
                           {"title", "name"},
                           {"subject", "tag"},
                           {"created", "insertDate"},
                           {"creator", "owner"},
                           {"upp", "upp"}
                        };


        public string this[string key]
        {
            get
            {
                // Only the text after the last colon is looked up, so "dc:Title" matches title and
                // yields "name"; an unmatched key is returned whole, prefix included.
                var parts = key.Split(':');
                var lastPart = parts[parts.Length - 1];

                if (_propertiesMapping.ContainsKey(lastPart))
                    return _propertiesMapping[lastPart];

                return key;
            }
        }

        /// <summary>
        /// One URN here maps to "-1", which has no entry in the reverse table.
        /// </summary>
        private static Dictionary<string, string> _certificationIdToCatalogId = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase){
                {"urn:uuid:1ef30a8b-876d-4828-9246-c37ab4510bbd", "1"},
                {"urn:uuid:6a3de50b-fa66-4b58-a0e6-ca146fdd18d4", "2"},
                {"urn:uuid:9a669547-b69b-469f-a11f-2d875366bbdc", "3"},
                {"urn:uuid:66ae76b7-54ba-489b-a582-0f0633d96493", "4"},
                {"urn:uuid:94bc9c83-97f6-4b40-9eb8-a8e8787a5c63", "5"},
                {"urn:uuid:784e2afd-a9fd-44a6-9a92-a3848371c8ec", "6"},
                {"urn:uuid:829babb0-b2f1-49e1-8cd5-7b489fe71a1e", "7"},
                {"urn:uuid:19887a8a-f6b0-4a63-ae56-7fba0e17801f", "8"},
                {"urn:uuid:88247b56-4cbc-4df9-9860-db3f8042e357", "9"},
                {"urn:uuid:a06af396-3105-442d-8b40-22b57a90d2f2", "10"},
                {"urn:uuid:e9330592-0932-474b-be34-c3a3bb67c7db", "11"},
                {"urn:uuid:ab42a8c4-95e8-4630-bf79-33e59241605a", "12"},
                {"urn:uuid:ce8627a0-685c-11db-bd13-0800200c9a66", "-1"}
            };

        /// <summary>
        /// Reverses the table above for ids 1 to 12 only, so converting "-1" back returns "-1"
        /// unchanged.
        /// </summary>
        private static Dictionary<string, string> _CatalogIdToCertificationId = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase){
                {"1", "urn:uuid:1ef30a8b-876d-4828-9246-c37ab4510bbd"},
                {"2", "urn:uuid:6a3de50b-fa66-4b58-a0e6-ca146fdd18d4"},
                {"3", "urn:uuid:9a669547-b69b-469f-a11f-2d875366bbdc"},
                {"4", "urn:uuid:66ae76b7-54ba-489b-a582-0f0633d96493"},
                {"5", "urn:uuid:94bc9c83-97f6-4b40-9eb8-a8e8787a5c63"},
                {"6", "urn:uuid:784e2afd-a9fd-44a6-9a92-a3848371c8ec"},
                {"7", "urn:uuid:829babb0-b2f1-49e1-8cd5-7b489fe71a1e"},
                {"8", "urn:uuid:19887a8a-f6b0-4a63-ae56-7fba0e17801f"},
                {"9", "urn:uuid:88247b56-4cbc-4df9-9860-db3f8042e357"},
                {"10", "urn:uuid:a06af396-3105-442d-8b40-22b57a90d2f2"},
                {"11", "urn:uuid:e9330592-0932-474b-be34-c3a3bb67c7db"},
                {"12", "urn:uuid:ab42a8c4-95e8-4630-bf79-33e59241605a"}
            };

        public string CertificationIdToCatalogId(string id)
        {
            // Dictionary rejects null keys, so a null id throws ArgumentNullException instead of
            // passing through.
            if (_certificationIdToCatalogId.ContainsKey(id))
                return _certificationIdToCatalogId[id];

            return id;
        }

        public string CatalogIdToCertificationId(string id)
        {
            if (_CatalogIdToCertificationId.ContainsKey(id))
                return _CatalogIdToCertificationId[id];

            return id;
        }
    }
}
