/*
 * Hashing algorithm identifiers; PBKDF2, at 1, is the only one.
 */
namespace Catalog.Security
{
    internal enum SGHashingAlgorithm
    {
        PBKDF2 = 1
    }
}
