using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Metadata;
using NHibernate.Persister.Entity;
using Catalog.Model;

namespace LanriDor.Web
{
    public class TableMappingService
    {
        private readonly Dictionary<Type, string> _tableMappings = new Dictionary<Type, string>();

        public TableMappingService(ISessionFactory sessionFactory)
        {
            InitializeTableMappings(sessionFactory);
        }

        /// <summary>
        /// Types that can't be resolved from the metadata key in any loaded assembly are skipped
        /// without warning.
        /// </summary>
        private void InitializeTableMappings(ISessionFactory sessionFactory)
        {
            // Retrieve all class metadata from the SessionFactory
            var allClassMetadata = sessionFactory.GetAllClassMetadata();

            foreach (var meta in allClassMetadata)
            {
                var classMetadata = meta.Value;
                if (classMetadata != null)
                {
                    // Get the Type by its fully qualified name
                    Type type = System.Type.GetType(meta.Key) ?? FindType(meta.Key);
                    if (type != null)
                    {
                        // Check if it is an entity persister
                        var entityPersister = classMetadata as AbstractEntityPersister;
                        if (entityPersister != null)
                        {
                            // Add to mapping if it's an entity
                            _tableMappings.Add(type, entityPersister.TableName);
                        }
                    }
                }
            }
        }

        private static Type FindType(string typeName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(typeName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Throws ArgumentException when T has no mapped entity table.
        /// </summary>
        public string GetTableName<T>() where T : class
        {
            _tableMappings.TryGetValue(typeof(T), out string tableName);
            if (tableName == null)
            {
                throw new ArgumentException("No table mapping exists for the given type.");
            }
            return tableName;
        }
    }
}
