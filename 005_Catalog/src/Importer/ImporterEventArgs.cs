/*
 * Event arguments carrying the path of an imported item; the generic subclass adds a settable Data
 * payload of any type T alongside that path.
 */
using System;

namespace Catalog.Importer
{
    class ImporterEventArgs<T> : ImporterEventArgs
    {
        public ImporterEventArgs(string path, T value) : base(path)
        {
            this.Data = value;
        }

        public T Data
        {
            get;
            set;
        }
    }

    class ImporterEventArgs : EventArgs
    {
        public ImporterEventArgs(string path)
        {
            this.Path = path;
        }

        public string Path
        {
            get;
            private set;
        }
    }
}
