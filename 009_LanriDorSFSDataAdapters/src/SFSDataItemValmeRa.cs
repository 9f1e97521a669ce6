using System;
using System.Text;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;



namespace LanriDor.SFSDataAdapters
{
    /// <summary>
    /// This class is a wrapper around a datareader, for abstracting the logic used against the database.
    /// </summary>
    internal class SFSDataItemValmeRa : SFSDataItemDatabase
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SFSDataItemValmeRa"/> class.
        /// </summary>
        /// <param name="item">Databaseobject with item.</param>
        public SFSDataItemValmeRa(System.Data.Common.DbDataReader item)
            : base(item)
        {
        }

        /// <summary>
        /// Appends the attributes to string builder.
        /// </summary>
        /// <param name="sb">String builder.</param>
        public override void AppendAttributes(StringBuilder sb)
        {
            string attributeString = string.Empty;

            // Column 3 holds the attributes as an XML string and may be absent or null.
            if (_item.FieldCount > 3 && !_item.IsDBNull(3))
            {
                attributeString = _item.GetString(3);
                //Remove any data that start with t=
                int index = 0;
                // Each match is a "t=" attribute inside a tag; removal runs from the whitespace before
                // "t=" to the end of that tag's first ">" or "/>".
                while ((index=IndexOfTAttribute(attributeString)) != -1)
                {
                    // When "/>" follows, the nearer of ">" and "/>" bounds the removal.
                    if (attributeString.IndexOf("/>", index, System.StringComparison.Ordinal) > 0)
                        attributeString = attributeString.Remove(index - 1,
                                                                 Math.Min(
                                                                     attributeString.IndexOf(">", index,
                                                                                             StringComparison.Ordinal),
                                                                     attributeString.IndexOf("/>", index,
                                                                                             StringComparison.Ordinal)) -
                                                                 index + 1);
                    else
                        attributeString = attributeString.Remove(index - 1,
                                                                 attributeString.IndexOf(">", index,
                                                                                         StringComparison.Ordinal) - index +
                                                                 1);
                }

                //Remove the <FieldsData> tag at start, and </FieldsData> at the end
                attributeString = attributeString.Replace("<FieldsData>", string.Empty);
                // What remains is the inner field elements, appended to the feature as they are.
                attributeString = attributeString.Replace("</FieldsData>", string.Empty);

                sb.Append(attributeString);
            }
        }

        private static int IndexOfTAttribute(string s)
        {
            int i = -1;
            while ((i = s.IndexOf("t=", i + 1, StringComparison.Ordinal)) != -1)
            {
                if (i > 0 && char.IsWhiteSpace(s[i - 1]) && s.LastIndexOf('<', i) > s.LastIndexOf('>', i))
                    return i;
            }
            return -1;
        }
    }
}
