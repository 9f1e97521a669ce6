using System;
using System.ComponentModel;

namespace LanriDor.CacheTree
{
    [Serializable()]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public abstract class AbstractTreeNode
    {
        private bool _isEmpty = false;

        public abstract AbstractTreeNode[,] Children { get; set; }
        public abstract int NodesWithChildren { get; set; }
        public abstract int NodesWithoutChildren { get; set; }

        public virtual bool IsEmpty { get { return _isEmpty; } set { _isEmpty = value; } }

        /// <summary>
        /// The number of minutes ffrom the time the cache was created until this node was last checked for expiration or if what recreated
        /// </summary>
        private byte _lastChecked1 = 0;
        private byte _lastChecked2 = 0;
        private byte _lastChecked3 = 0; //we are using 3 bytes instead of one Int because we want to limit the memory consumption of this field, if we will want to support more than this now we can use a long
        /// <summary>
        /// Minutes since the tree was created, stored base 255 across three bytes to keep nodes
        /// small. The maximum is 255^3 - 1 = 16,581,374 minutes; larger values wrap.
        /// </summary>
        internal virtual long CreationTime
        {
            get { return GetLastCheckedDate(); }
            set { SetLastCheckedDate(value); }
        }

        private void SetLastCheckedDate(long value)
        {
            // Example: 70000 = 1*255^2 + 21*255 + 130 gives bytes 1, 21, 130.
            this._lastChecked3 = (byte)(value % 255);
            this._lastChecked2 = (byte)((value-_lastChecked3) / 255 % 255);
            this._lastChecked1 = (byte)((((value-_lastChecked3) / 255)- this._lastChecked2) / 255 % 255);
        }

        private long GetLastCheckedDate()
        {
            return (this._lastChecked1 * 255 + this._lastChecked2) * 255 + this._lastChecked3;
        }
    }
}
