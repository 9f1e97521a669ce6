using System;

namespace Catalog.Model
{
    /// <summary>
    /// Get the catalog database version
    /// </summary>
    [Serializable]
    public class CatalogVersion
    {
        /// <summary>
        /// Catalog version string
        /// The version info is stored in the mdb for catalog SQL Db. Starting with 6.4, 
        /// the result should match the build string, like 6.5.0.15
        /// </summary>
        public virtual string Ver
        { get; set; }

        /// <summary>
        /// Determines whether the specified object is equal to the current
        /// </summary>
        /// <param name="obj">The object to compare this with</param>
        /// <returns>true if objects are equal; otherwise false</returns>
        public override bool Equals(object obj)
        {
            // Compares the version string with the version string of another CatalogVersion.
            var other = obj as CatalogVersion;
            return other != null && string.Equals(Ver, other.Ver);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>A hash code for the current</returns>
        public override int GetHashCode()
        {
            // Equal strings give the same hash, matching the string comparison in Equals; a null
            // Ver gives 0.
            return Ver?.GetHashCode() ?? 0;
        }

    }

}
