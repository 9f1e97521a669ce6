/*
 * Command contract whose Execute returns its results as string key-value pairs.
 */
using System.Collections.Generic;

namespace Catalog4
{
    internal interface ICommandHandler
    {
        Dictionary<string, string> Execute();
    }
}
