/*
 * Describes a table by its name and by the CLR type of each column key.
 */
using System;
using System.Collections.Generic;

public interface ITableSchema<TColumn>
{
    string TableName { get; }
    IReadOnlyDictionary<TColumn, Type> ColumnTypes { get; }
}
