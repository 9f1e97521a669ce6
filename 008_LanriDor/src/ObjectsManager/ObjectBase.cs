/*
 * Holds one cached value with two UTC timestamps. LastAccessUtc decides when the managers evict
 * the entry, and LastRefreshedUtc decides which entries they reload first.
 */
using System;

namespace LanriDor.ObjectsManager
{
    public class ObjectBase<T>
    {
        #region Public
        public DateTime LastAccessUtc { get; private set; }
        public DateTime LastRefreshedUtc { get; private set; }
        public T ObjectValue { get; private set; }
        #endregion

        #region Constructors
        public ObjectBase(T objectValue)
        {
            LastAccessUtc = DateTime.UtcNow;
            LastRefreshedUtc = DateTime.UtcNow;
            ObjectValue = objectValue;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Leaves LastAccessUtc unchanged, so replacing the value does not extend how long the
        /// entry stays cached.
        /// </summary>
        public void UpdateObject(T objectValue)
        {
            LastRefreshedUtc = DateTime.UtcNow;
            ObjectValue = objectValue;
        }

        public void UpdateLastAccess()
        {
            LastAccessUtc = DateTime.UtcNow;
        }
        #endregion
    }
}
