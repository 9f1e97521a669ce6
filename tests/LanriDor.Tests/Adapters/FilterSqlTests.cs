using System.Data.Common;
using System.Data.SQLite;
using LanriDor.SFSDataAdapters;
using LanriDor.SFSDataAdapters.Dialects;
using Npgsql;

namespace LanriDor.Tests.Adapters;

/// <summary>
/// WFS filter XML becomes the where clause of each dialect, its values handed on as parameters.
/// </summary>
public class FilterSqlTests
{
    /// <summary>
    /// An apostrophe in a literal, a less-than on an integer column and a negated null test; the
    /// two literals become the parameters checked below.
    /// </summary>
    private const string Filter = "<And>" +
        "<PropertyIsEqualTo><PropertyName>name</PropertyName><Literal>O'Hara</Literal></PropertyIsEqualTo>" +
        "<Or><PropertyIsLessThan><PropertyName>rank</PropertyName><Literal>3</Literal></PropertyIsLessThan>" +
        "<Not><PropertyIsNull><PropertyName>name</PropertyName></PropertyIsNull></Not></Or>" +
        "</And>";

    private static TableInformation Table()
    {
        var attributes = new List<LayerAttribute>
        {
            new LayerAttribute("name", LayerAttributeType.String),
            new LayerAttribute("rank", LayerAttributeType.Integer),
        };
        return new TableInformation(attributes, "public.places", "id", typeof(int), "geom", 4326);
    }

    public static TheoryData<string, string> Dialects => new()
    {
        { "PostGIS", "(lower(\"public\".\"places\".\"name\") = lower(@p)) and ((\"public\".\"places\".\"rank\" < @p) or (not (name is null)))" },
        { "SQLite", "(lower(\"public\".\"places\".\"name\") = lower(@p)) and ((\"public\".\"places\".\"rank\" < @p) or (not (name is null)))" },
        { "MSSQL", "(lower([public].[places].\"name\") = lower(@p)) and (([public].[places].\"rank\" < @p) or (not (name is null)))" },
        { "Oracle", "(lower(\"public\".\"places\".\"name\") = lower(:p)) and ((\"public\".\"places\".\"rank\" < :p) or (not (name is null)))" },
    };

    /// <summary>
    /// MSSQL and Oracle share an SQLiteCommand, which only collects the parameters the builder
    /// adds.
    /// </summary>
    private static (DialectBase, DbCommand) Create(string name, TableInformation table) => name switch
    {
        "PostGIS" => (new PostGISSQLDialect(table), new NpgsqlCommand()),
        "SQLite" => (new SQLiteDialect(table), new SQLiteCommand()),
        "MSSQL" => (new MSSQLDialect(table), new SQLiteCommand()),
        _ => (new OracleDialect(table), new SQLiteCommand()),
    };

    [Theory]
    [MemberData(nameof(Dialects))]
    public void FilterBecomesTheWhereClauseOfTheDialect(string dialectName, string expected)
    {
        var table = Table();
        var (dialect, command) = Create(dialectName, table);

        var sql = OgrAdapterTests.Filter(Filter).WhereClauseBuilder.GetSql(dialect, table, command);

        // Parameter names carry a running number.
        Assert.Equal(expected, System.Text.RegularExpressions.Regex.Replace(sql, @"([@:]p)\d+", "$1"));
        // Values come in filter order, and rank's literal must arrive as a long: an int 3 does not
        // equal 3L here.
        Assert.Equal(new object[] { "O'Hara", 3L }, command.Parameters.Cast<DbParameter>().Select(p => p.Value));
    }

    [Fact]
    public void OgrSourcesGetTheValuesInline()
    {
        var table = Table();

        // With no dialect and no command, values go inline: the apostrophe is doubled and columns
        // stay unqualified.
        var sql = OgrAdapterTests.Filter(Filter).WhereClauseBuilder.GetSql(null, table);

        Assert.Equal("(\"name\" = 'O''Hara') and ((\"rank\" < 3) or (not (name is null)))", sql);
    }
}
