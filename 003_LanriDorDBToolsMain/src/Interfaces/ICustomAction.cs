/*
 * Contract for each custom action; parameters holds the text inside the marker's parentheses.
 */
using System;
using LanriDor.DBTools.Main.Objects;

namespace LanriDor.DBTools.Main.Interfaces;

internal interface ICustomAction
{
    public void Run(IDBProvider dbProvider, Func<DBObject, IDBProvider> getDBProvider, string parameters);
}
