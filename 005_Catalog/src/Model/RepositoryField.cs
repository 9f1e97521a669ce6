/*
 * Repository fields numbered from 1, FullPath at 1 through FileHash at 4.
 */
namespace Catalog.Model
{
    public enum RepositoryField
    {
        FullPath=1, FileName, RelativePath, FileHash
    }
}
