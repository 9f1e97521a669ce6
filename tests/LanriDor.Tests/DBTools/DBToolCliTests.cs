using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using LanriDor.DBTools.Main.Enums;
using LanriDor.DBTools.Main.Objects;
using MySql.Data.MySqlClient;
using Npgsql;

namespace LanriDor.Tests.DBTools;

/// <summary>
/// Runs the database tool as the program runs (its Main in a child process, since error paths end
/// the process) against SQLite, and against PostgreSQL and MariaDB when .ci/run gives their URIs.
/// One class, so the cases that share a server run one after another.
/// </summary>
[Collection("Database servers")]
public class DBToolCliTests
{
    public static TheoryData<string> Engines => new() { "sqlite", "postgresql", "mysql" };

    static (int Code, string Output) Run(params string[] args)
    {
        var dir = AppContext.BaseDirectory;
        // dotnet exec with the test project's runtimeconfig and deps file lets the tool's dll load
        // the dependencies resolved for the tests.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "exec", "--runtimeconfig", Path.Combine(dir, "LanriDor.Tests.runtimeconfig.json"),
                     "--depsfile", Path.Combine(dir, "LanriDor.Tests.deps.json"), Path.Combine(dir, "LanriDor.DBTools.CLI.dll") }.Concat(args))
            psi.ArgumentList.Add(a);
        using var process = Process.Start(psi);
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Checks search stdout and stderr as one text.
        return (process.ExitCode, output + error.Result);
    }

    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanridor-dbtools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The engine's URI, or null when its server is not configured.</summary>
    static string Uri(string engine) => engine switch
    {
        "sqlite" => "sqlite://" + TempDir(),
        "postgresql" => Environment.GetEnvironmentVariable("LANRIDOR_TEST_PG_URI"),
        _ => Environment.GetEnvironmentVariable("LANRIDOR_TEST_MYSQL_URI"),
    };

    static DbConnection Open(string uri, DBSchema schema)
    {
        // The URI scheme names the DBType, matched without regard to case.
        var type = Enum.Parse<DBType>(new UriDBObject(uri).Scheme, true);
        // No pooling: the tool's drops end the server sessions of earlier checks.
        var cs = DBObject.BuildDBObject(type, schema, uri).ConnectionString + (type == DBType.SQLite ? "" : ";Pooling=false");
        DbConnection conn = type == DBType.SQLite ? new SQLiteConnection(cs) : type == DBType.MySQL ? new MySqlConnection(cs) : new NpgsqlConnection(cs);
        conn.Open();
        return conn;
    }

    static object Scalar(string uri, DBSchema schema, string sql)
    {
        using var conn = Open(uri, schema);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    static void Ok((int Code, string Output) run)
    {
        // On failure, the tool's output becomes the assertion message.
        Assert.True(run.Code == 0, run.Output);
        // A zero exit code is not enough on its own; the tool must also have printed "Done.".
        Assert.Contains("Done.", run.Output);
    }

    /// <summary>A catalog with its site, a group, user, layer and upload, for the custom actions and migration.</summary>
    static void FillCatalog(string uri)
    {
        // The ids written here (site 1, group 1, user 1, layer 5, upload 1) are the ones the later
        // checks query.
        using var conn = Open(uri, DBSchema.Catalog);
        foreach (var sql in new[]
                 {
                     "UPDATE sites SET Name = 'Main' WHERE Id = 1", // the preloaded default site
                     "UPDATE groups SET Name = 'Editors' WHERE Id = 1", // the default site's group
                     "INSERT INTO users (Id, Site, GroupId, Username, Permission) VALUES (1, 1, 1, 'ann', 2)",
                     "INSERT INTO spatialitems (Id, Name, Type, UserId, AllowedSitesViewAccess, AllowedUsersEditAccess) VALUES (5, 'roads', 'SG_Scanner', 1, '[1]', '[1]')",
                     "INSERT INTO filerepository (Id, CatalogItem, UserUploaded, FullPath, FileName, FileSize, ModifiedAt) VALUES (1, 5, 1, '/up/roads.shp', 'roads.shp', 100, '2024-05-01 10:00:00')",
                 })
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }

    [Theory, MemberData(nameof(Engines))]
    public void CreatesAtAVersionUpgradesWithTheCustomActionsAndDrops(string engine)
    {
        var uri = Uri(engine);
        if (uri == null) return;
        // The drop clears what an earlier run left on a shared server. On an empty SQLite folder
        // it must still succeed.
        Ok(Run("-a", "drop", "-t", uri));

        // The catalog is created at v1.00, so the upgrade to latest has its custom actions to run.
        Ok(Run("-a", "create:catalog", "-t", uri, "-r", "v1.00"));
        // The catalog is filled before the other schemas are created, so the sites, groups, users
        // and layers they copy already exist.
        FillCatalog(uri);
        Ok(Run("-a", "create:messages", "-t", uri, "-r", "v1.00"));
        Ok(Run("-a", "create:sgstatistics", "-t", uri, "-r", "v1.00"));
        Assert.Equal("v1.00", Scalar(uri, DBSchema.SGStatistics, "SELECT Ver FROM version"));

        var upgrade = Run("-a", "upgrade", "-t", uri, "-r", "latest");
        Ok(upgrade);
        // Statistics are created at v1.00 and must be upgraded as well.
        Assert.Contains("Upgrading SGStatistics database to version v1.01", upgrade.Output);
        Assert.Equal("v1.01", Scalar(uri, DBSchema.Catalog, "SELECT Ver FROM version"));
        // One access row for each of layer 5's two lists, site view and user edit.
        Assert.Equal(2L, Convert.ToInt64(Scalar(uri, DBSchema.Catalog, "SELECT COUNT(*) FROM layeraccesses WHERE LayerId = 5")));
        Assert.Equal("Main", Scalar(uri, DBSchema.Messages, "SELECT SiteName FROM operatorsites WHERE Id = 1"));
        Assert.Equal("Editors", Scalar(uri, DBSchema.Messages, "SELECT GroupName FROM operatorgroups WHERE Id = 1"));
        Assert.Equal("ann", Scalar(uri, DBSchema.SGStatistics, "SELECT Username FROM users WHERE Id = 1"));
        Assert.Equal("roads", Scalar(uri, DBSchema.SGStatistics, "SELECT LayerName FROM layers WHERE Id = 5"));
        Assert.Equal(100L, Convert.ToInt64(Scalar(uri, DBSchema.SGStatistics, "SELECT TotalSize FROM data WHERE UploadFullPath = '/up/roads.shp'")));

        var again = Run("-a", "create:catalog", "-t", uri, "-r", "latest");
        // Creating over an existing catalog exits with code 1.
        Assert.Equal(1, again.Code);
        Assert.Contains("The target Catalog database already exists.", again.Output);
        // A URI without a port connects to the engine's default port.
        var portless = engine == "sqlite" ? uri : new UriBuilder(uri) { Port = -1 }.ToString();
        Assert.Contains("The target Catalog database already exists.", Run("-a", "create:catalog", "-t", portless, "-r", "latest").Output);

        Ok(Run("-a", "drop", "-t", uri));
        // A plain drop removes every schema, including Messages.
        Assert.False(LanriDor.DBTools.Main.DBToolManager.IsDBExists(DBObject.BuildDBObject(
            Enum.Parse<DBType>(new UriDBObject(uri).Scheme, true), DBSchema.Messages, uri)));
    }

    [Theory, MemberData(nameof(Engines))]
    public void MigratesEveryRowThereAndBack(string engine)
    {
        // The source is always SQLite; when the engine is SQLite too, the target is a second new
        // SQLite folder.
        var source = Uri("sqlite");
        var target = engine == "sqlite" ? Uri("sqlite") : Uri(engine);
        if (target == null) return;
        Ok(Run("-a", "create", "-t", source, "-r", "latest"));
        FillCatalog(source);
        // A statistics row as the server writes it (IsPublicProject 0 or 1).
        Scalar(source, DBSchema.SGStatistics, "INSERT INTO data (LayerId, ExecutionDt, ServiceType, UserId, IsPublicProject, TotalSize, TotalRequests) VALUES (5, '2024-05-01 10:00:00', 1, 1, 1, 100, 2)");
        Ok(Run("-a", "drop", "-t", target));

        Ok(Run("-a", "migrate", "-s", source, "-t", target));
        var back = Uri("sqlite");
        // Migrating back into a third database checks the copy in both directions.
        Ok(Run("-a", "migrate", "-s", target, "-t", back));

        foreach (var uri in new[] { target, back })
        {
            Assert.Equal("v1.01", Scalar(uri, DBSchema.Messages, "SELECT Ver FROM version"));
            Assert.Equal("ann", Scalar(uri, DBSchema.Catalog, "SELECT Username FROM users WHERE Id = 1"));
            Assert.Equal("[1]", Scalar(uri, DBSchema.Catalog, "SELECT AllowedUsersEditAccess FROM spatialitems WHERE Id = 5"));
            Assert.Equal(1L, Convert.ToInt64(Scalar(uri, DBSchema.Catalog, "SELECT COUNT(*) FROM filerepository")));
            // The source was created at latest, so no upgrade action wrote access rows, and the
            // migration copies none.
            Assert.Equal(0L, Convert.ToInt64(Scalar(uri, DBSchema.Catalog, "SELECT COUNT(*) FROM layeraccesses")));
            // IsPublicProject must stay 1 across engines whose column types for it differ.
            Assert.Equal(1L, Convert.ToInt64(Scalar(uri, DBSchema.SGStatistics, "SELECT IsPublicProject FROM data WHERE LayerId = 5")));
        }
        // SQLite folders stay in the temporary folder; only a server database is dropped.
        if (engine != "sqlite") Ok(Run("-a", "drop", "-t", target));
    }

    [Fact]
    public void BuildsADatabaseFromANamedScript()
    {
        var uri = Uri("sqlite");
        // -c takes schema:script, and -b the database to build it in.
        Ok(Run("-c", "messages:Messages_SQLite.sql", "-b", uri));
        Assert.Equal("v1.00", Scalar(uri, DBSchema.Messages, "SELECT Ver FROM version"));
    }

    [Fact]
    public void ListsTheLatestVersionsTheServerShipsWith()
    {
        var run = Run("-l");
        Ok(run);
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "LanriDor.slnx"))) root = Path.GetDirectoryName(root);
        foreach (var (schema, file) in new[] { ("Catalog", "CATALOG_DB.VER"), ("Messages", "MESSAGES_DB.VER"), ("SGStatistics", "SGSTATISTICS_DB.VER") })
            Assert.Contains($"{schema}: {File.ReadAllText(Path.Combine(root, "004_LanriDor", file)).Trim()}", run.Output);
    }

    [Fact]
    public void ReplaysAJsonCommandFileWithItsParameters()
    {
        var dir = TempDir();
        var json = Path.Combine(dir, "commands.json");
        // Parameters are substituted in descriptions and arguments, quoted or not. The three
        // commands run in order, so the last create leaves the catalog at v1.00.
        File.WriteAllText(json, """
            { "parameters": { "db": "sqlite://DIR", "schema": "catalog" },
              "commands": [ { "description": "Create {schema} in {db}", "args": "-a create:{schema} -t \"{db}\" -r latest" },
                            { "description": "Drop it", "args": "-a drop:{schema} -t {db}" },
                            { "description": "Create {schema} again", "args": "-a create:{schema} -t {db} -r v1.00" } ] }
            """.Replace("DIR", dir));

        var run = Run("--json", json);
        Ok(run);
        Assert.Contains($"Create catalog in sqlite://{dir}", run.Output);
        Assert.Equal("v1.00", Scalar("sqlite://" + dir, DBSchema.Catalog, "SELECT Ver FROM version"));
    }

    [Fact]
    public void PointsTheServerSettingsAtTheNewDatabase()
    {
        var core = TempDir();
        // The file only has to exist: it marks the folder as a core server folder.
        File.WriteAllText(Path.Combine(core, "IxvaTo.dll"), "");
        File.WriteAllText(Path.Combine(core, "appsettings.json"), """{ "ServerConfig": { "CatalogDBType": "postgresql" } }""");
        foreach (var file in new[] { "CATALOG_DB.VER", "MESSAGES_DB.VER", "SGSTATISTICS_DB.VER" })
            File.WriteAllText(Path.Combine(core, file), file.StartsWith("CATALOG") ? "v1.00" : "v1.01");
        var db = TempDir();

        // -m rewrites the folder's settings to point at the new database.
        Ok(Run("-a", "create", "-t", "sqlite://" + db, "-f", core, "-m"));
        Assert.Equal("v1.00", Scalar("sqlite://" + db, DBSchema.Catalog, "SELECT Ver FROM version"));
        var settings = File.ReadAllText(Path.Combine(core, "appsettings.json"));
        Assert.Contains("\"CatalogDBType\": \"sqlite\"", settings);
        // For SQLite, SharedDataPath becomes catalog.db inside the database folder.
        Assert.Contains($"\"SharedDataPath\": \"{Path.Combine(db, "catalog.db")}\"", settings);

        // A web server folder is marked by bin/StreamingFeatureServer.Web.dll. Its version comes
        // from bin, and its settings are in Web.config.
        var web = TempDir();
        Directory.CreateDirectory(Path.Combine(web, "bin"));
        File.WriteAllText(Path.Combine(web, "bin", "StreamingFeatureServer.Web.dll"), "");
        File.WriteAllText(Path.Combine(web, "bin", "CATALOG_DB.VER"), "v1.01");
        File.WriteAllText(Path.Combine(web, "Web.config"),
            """<appSettings><add key="CatalogDBType" value="postgresql" /><add key="CatalogConnPath" value="none" /></appSettings>""");
        Ok(Run("-a", "upgrade:catalog", "-t", "sqlite://" + db, "-f", web, "-m"));
        Assert.Equal("v1.01", Scalar("sqlite://" + db, DBSchema.Catalog, "SELECT Ver FROM version"));
        var config = File.ReadAllText(Path.Combine(web, "Web.config"));
        Assert.Contains("""<add key="CatalogDBType" value="sqlite" />""", config);
        Assert.Contains($"""<add key="CatalogConnPath" value="{Path.Combine(db, "catalog.db")}" />""", config);
    }

    [Theory]
    [InlineData("-a bogus -t sqlite:///tmp -r latest", "Unknown action: bogus")]
    [InlineData("-a create:maps -t sqlite:///tmp -r latest", "Unknown schema: maps")]
    [InlineData("-a create -t oracle://host -r latest", "Unknown database type: oracle")]
    [InlineData("-a create -t sqlite:///tmp -r v1.01", "A version number needs one schema")]
    [InlineData("-a create:catalog -t sqlite:///tmp -r 1.1", "Bad version: 1.1")]
    [InlineData("-a create -t sqlite:///tmp -r latest -f /tmp", "Give the version (-r) or the server folder (-f), not both.")]
    [InlineData("-a create -t sqlite:///tmp -f /no/such/folder", "The server folder given does not exist.")]
    [InlineData("-a upgrade -t sqlite:///tmp", "Give the version (-r) or the server folder (-f).")]
    [InlineData("-a create -t sqlite:///tmp -m -r latest", "needs the server folder (-f)")]
    [InlineData("-a migrate -t sqlite:///tmp", "The Migrate action needs the source database (-s).")]
    [InlineData("-c all -b sqlite:///tmp", "The schema All is not supported here")]
    public void RefusesBadInput(string args, string message)
    {
        // Arguments are split on spaces, so no case here can hold a quoted space.
        var run = Run(args.Split(' '));
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Output);
    }
}
