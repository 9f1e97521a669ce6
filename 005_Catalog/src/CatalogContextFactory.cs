using System;
using System.Linq;
using Catalog.Repository;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;

namespace Catalog
{
    /// <summary>
    /// Builds the NHibernate session factory of a catalog database, with the class mappings of
    /// Catalog.Model.Mappings, on SQLite, PostgreSQL or MySQL.
    /// </summary>
    public static class CatalogContextFactory
    {
        public static CatalogContext BuildContextFromFile(string connectionString, DatabaseType databaseType)
        {
            var config = new Configuration().DataBaseIntegration(db =>
            {
                db.ConnectionString = connectionString;
                switch (databaseType)
                {
                    case DatabaseType.Sqlite:
                        db.Dialect<SQLiteDialect>();
                        db.Driver<SQLite20Driver>();
                        break;
                    case DatabaseType.PostgreSql:
                        db.Dialect<PostgreSQL83Dialect>();
                        db.Driver<NpgsqlDriver>();
                        break;
                    case DatabaseType.MySql:
                        db.Dialect<MySQL55InnoDBDialect>();
                        db.Driver<MySqlDataDriver>();
                        break;
                    default:
                        throw new NotSupportedException("Database type: " + databaseType);
                }
            });

            var mapper = new ModelMapper();
            // Only top-level concrete types in exactly Catalog.Model.Mappings are mapped. A
            // mapping in a sub-namespace or a nested class is skipped.
            mapper.AddMappings(typeof(CatalogContextFactory).Assembly.GetTypes().Where(t => t.Namespace == "Catalog.Model.Mappings" && !t.IsAbstract && !t.IsNested));
            config.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());

            // The context name is the enum name plus " catalog", e.g. DatabaseType.Sqlite gives
            // "Sqlite catalog".
            return new CatalogContext(databaseType, databaseType + " catalog", new SessionProvider(config, config.BuildSessionFactory()));
        }
    }
}
