/*
 * Event data for a finished directory that adds succeeded and failed counts to the path held by
 * the base arguments; both counts are fixed at construction.
 */
namespace Catalog.Importer
{
    internal class DirectoryImportedEventArgs : ImporterEventArgs
    {
        public DirectoryImportedEventArgs(string path, int succeeded, int failed) : base(path)
        {
            Succeeded = succeeded;
            Failed = failed;
        }

        public int Succeeded { get; private set; }
        public int Failed { get; private set; }
    }
}
