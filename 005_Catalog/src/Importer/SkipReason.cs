/*
 * Lists why an import may skip an item, from duplicates to unknown formats.
 */
namespace Catalog.Importer
{
    enum SkipReason
    {
        ItemAlreadyExistsInCatalog,
        FileTooSmall,
        SystemFile,
        SystemDirectory,
        UnknownFormat
    }
}
