using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Catalog.Model.Mappings
{
    /// <summary>
    /// What every catalog class mapping shares: its table (lowercase, as the raw SQL names it), the
    /// Id (identity, or assigned for the tables whose Id is an enum value) and no proxies, since
    /// several entities have members that are not virtual.
    /// </summary>
    public abstract class EntityMap<T> : ClassMapping<T> where T : Entity
    {
        /// <summary>
        /// With assignedId the entity supplies its Id, which must be set before saving
        /// (PublishLevel.SetType does so); otherwise the database generates it.
        /// </summary>
        protected EntityMap(string table, bool assignedId = false)
        {
            Table(table);
            Lazy(false);
            Id(x => x.Id, m => m.Generator(assignedId ? Generators.Assigned : Generators.Identity));
        }
    }

    /// <summary>
    /// Not an EntityMap: the version row is keyed by Ver, which the code assigns, rather than by
    /// Entity.Id.
    /// </summary>
    public class CatalogVersionMap : ClassMapping<CatalogVersion>
    {
        public CatalogVersionMap()
        {
            Table("version");
            Lazy(false);
            Id(x => x.Ver, m => m.Generator(Generators.Assigned));
        }
    }

    public class LayerAliasMap : EntityMap<LayerAlias>
    {
        public LayerAliasMap() : base("layeraliases")
        {
            Property(x => x.Alias);
            ManyToOne(x => x.Site);
            Property(x => x.IsDeleted);
            Property(x => x.IsGlobalAlias);
            Property(x => x.Seq);
        }
    }

    public class SGTaskMap : EntityMap<SGTask>
    {
        public SGTaskMap() : base("sgtasks")
        {
            Property(x => x.TaskName);
            Property(x => x.ItemId);
            // Refers to a taskstatuses row, whose Id is assigned from the code rather than
            // generated.
            ManyToOne(x => x.Status);
            Property(x => x.ServerName);
            Property(x => x.ServerIp);
            Property(x => x.StartAt);
            Property(x => x.EndAt);
            Property(x => x.KeepAliveAt);
        }
    }

    public class FormalMetadataMap : EntityMap<FormalMetadata>
    {
        public FormalMetadataMap() : base("formalmetadata")
        {
            Property(x => x.Xml);
        }
    }

    public class ScanningOutputMessageMap : EntityMap<ScanningOutputMessage>
    {
        public ScanningOutputMessageMap() : base("scanningoutputmessages")
        {
            Property(x => x.ScanId);
            Property(x => x.RowModifiedAt);
            Property(x => x.DataObjectString);
        }
    }

    public class ClusterSettingMap : EntityMap<ClusterSetting>
    {
        public ClusterSettingMap() : base("clustersettings")
        {
            Property(x => x.GlobalSessions);
        }
    }

    /// <summary>
    /// Assigned Id: each row's Id is a PublishLevelType value, so stored ids always equal the enum
    /// values.
    /// </summary>
    public class PublishLevelMap : EntityMap<PublishLevel>
    {
        public PublishLevelMap() : base("publishlevels", true)
        {
            Property(x => x.Level);
            Property(x => x.LevelDescription);
        }
    }

    public class UserCredentialMap : EntityMap<UserCredential>
    {
        public UserCredentialMap() : base("usercredentials", true)
        {
            Property(x => x.Name);
            Property(x => x.Description);
        }
    }

    public class AccessTypeMap : EntityMap<AccessType>
    {
        public AccessTypeMap() : base("accesstypes", true)
        {
            Property(x => x.Name);
            Property(x => x.Description);
        }
    }

    public class TaskStatusMap : EntityMap<TaskStatus>
    {
        public TaskStatusMap() : base("taskstatuses", true)
        {
            // Mapped by member name rather than by expression, so renaming the member on
            // TaskStatus without this string breaks the mapping.
            Property("Name", m => { });
            Property(x => x.Description);
        }
    }
}
