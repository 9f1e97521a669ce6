using System.Collections.Generic;
using Catalog.Model.NhibernateTypes;
using LanriDor.SFSDataAdapters;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using Newtonsoft.Json.Linq;

namespace Catalog.Model.Mappings
{
    // The catalog entities' mappings; CatalogContextFactory picks up every mapping of this namespace.

    public class CatalogSiteMap : EntityMap<CatalogSite>
    {
        public CatalogSiteMap() : base("sites")
        {
            Property(x => x.Name);
            Property(x => x.Description);
            Property(x => x.IsDefault);
            Property(x => x.IsActive);
            Property(x => x.ExpireDate);
            Property(x => x.LimitSessionsFlag);
            Property(x => x.LimitSessionsValue);
            Property(x => x.LimitStorageFlag);
            Property(x => x.LimitStorageValueMB);
            Property(x => x.IsTefPlusAllowed);
            Property(x => x.IsPublicProjectAllowed);
            Property(x => x.DateCreated);
            Property(x => x.TotalFileSize);
        }
    }

    public class CatalogGroupMap : EntityMap<CatalogGroup>
    {
        public CatalogGroupMap() : base("`groups`")
        {
            Property(x => x.Name);
            Property(x => x.Description);
            ManyToOne(x => x.Site);
            ManyToOne(x => x._DataSource, m => m.Column("DataSourceId"));
            Property(x => x.IsActive);
            Property(x => x.ExpireDate);
            Property(x => x.LimitSessionsFlag);
            Property(x => x.LimitSessionsValue);
            Property(x => x.LimitStorageFlag);
            Property(x => x.LimitStorageValueMB);
        }
    }

    public class CatalogUserMap : EntityMap<CatalogUser>
    {
        public CatalogUserMap() : base("users")
        {
            Property(x => x.Username);
            Property(x => x.DisplayName);
            ManyToOne(x => x.Site);
            ManyToOne(x => x._Group, m => m.Column("GroupId"));
            ManyToOne(x => x.Permission);
            Property(x => x.IsActive);
            Property(x => x.ExpireDate);
            Property(x => x.LimitSessionsFlag);
            Property(x => x.LimitSessionsValue);
            Property(x => x.LimitStorageFlag);
            Property(x => x.LimitStorageValueMB);
            Property(x => x.IsSGCloudUser);
            Property(x => x.AccessTokenKey);
            Property(x => x.String1);
            Property(x => x.String2);
            Property(x => x.PasswordHash);
            Property(x => x.PasswordSalt);
            Property(x => x.Password);
            Property(x => x.AllowNotifications);
            Property(x => x.GroupsMembership, m => m.Type<JsonType<List<long>>>());
            Property(x => x.PasswordNeverExpires);
            Property(x => x.PasswordChangeRequired);
            Property(x => x.PasswordChangedAt);
        }
    }

    public class CatalogDataSourceMap : EntityMap<CatalogDataSource>
    {
        public CatalogDataSourceMap() : base("datasources")
        {
            Property(x => x.Name);
            Property(x => x.Description);
            ManyToOne(x => x.Site);
            Property(x => x.DataSourceType);
            Property(x => x.ConnPath);
            Property(x => x.ConnServer);
            Property(x => x.ConnPort);
            Property(x => x.ConnDatabase);
            Property(x => x.ConnServiceName);
            Property(x => x.ConnUsername);
            Property(x => x.ConnPassword);
            Property(x => x.IsDeleted);
            Property(x => x.AutoScan);
            Property(x => x.AutoScanPeriod);
            Property(x => x.ForceScan);
            Property(x => x.LastScanAt);
            Property(x => x.SkipBBOXCalc);
            ManyToOne(x => x.DefaultCategory);
            ManyToOne(x => x.LastReadLevel);
            ManyToOne(x => x.LastWriteLevel);
            Property(x => x.LastReadSelectedEntities);
            Property(x => x.LastWriteSelectedEntities);
        }
    }

    public class CategoryMap : EntityMap<Category>
    {
        public CategoryMap() : base("categories")
        {
            ManyToOne(x => x.Site);
            Property(x => x.Path);
            Property(x => x.OrderValue);
        }
    }

    public class SettingsMap : EntityMap<Settings>
    {
        public SettingsMap() : base("settings")
        {
            Property(x => x.Key, m => m.Column("`key`"));
            Property(x => x.Value, m => { m.Type<JsonType<object>>(); m.Access(Accessor.Field); });
            Property(x => x.ValueType);
            ManyToOne(x => x.Site);
            Property(x => x.IsGlobalSetting);
            Property(x => x.RowModifiedAt);
        }
    }

    public class DataSourceDefaultOwnerMap : EntityMap<DataSourceDefaultOwner>
    {
        public DataSourceDefaultOwnerMap() : base("datasourcedefaultowners")
        {
            ManyToOne(x => x._DataSource, m => m.Column("DataSourceId"));
            ManyToOne(x => x.Owner);
        }
    }

    public class UserPermissionMap : EntityMap<UserPermission>
    {
        public UserPermissionMap() : base("userpermissions", true)
        {
            Property(x => x.Name);
            Property(x => x.Description);
        }
    }

    public class SpatialReferenceMap : EntityMap<SpatialReference>
    {
        public SpatialReferenceMap() : base("spatialreferences")
        {
            Property(x => x.Description);
            Property(x => x.WellKnownText);
            // Null until SetLatLon has worked it out (CatalogAPI.InitSRLatLonField looks for null)
            Property("IsLatLonInternal", m => m.Column("IsLatLon"));
            Property(x => x.IsWKTFull);
        }
    }

    public class SpatialItemMap : EntityMap<SpatialItem>
    {
        public SpatialItemMap() : base("spatialitems")
        {
            Property(x => x.Name);
            Property(x => x.Description);
            Property(x => x.Type, m => m.Type<EnumStringType<SpatialItemType>>());
            Property(x => x.LayerName);
            Property(x => x.RelativePath);
            Property(x => x.SourceTableName);
            Property(x => x.LayerTags);
            Property(x => x.GuidId);
            Property(x => x.IsDeleted);
            Property(x => x.DeletedAt);
            Property(x => x.LayerCreatedAt);
            Property(x => x.LayerModifiedAt);
            Property(x => x.SourceCreatedAt);
            Property(x => x.SourceModifiedAt);
            Property(x => x.FileSize);
            Property(x => x.FeatureCount);
            ManyToOne(x => x.ItemUser, m => m.Column("UserId"));
            ManyToOne(x => x.dataSource, m => m.Column("DataSourceId"));
            ManyToOne(x => x.CategoryItem);
            ManyToOne(x => x.Alias1);
            ManyToOne(x => x.Alias2);
            ManyToOne(x => x.ResourcesFolderId);
            ManyToOne(x => x.PublishLevelRead);
            ManyToOne(x => x.PublishLevelWrite);
            Property(x => x.IsPublicProject);
            Component(x => x.SourceGeoInformation, c => GeoInformation(c, "Source", "SourceProjection"));
            Component(x => x.LatLonGeoInformation, c => GeoInformation(c, "LatLon", "LatLonProjection"));
            ManyToOne(x => x.Metadata);
            Property(x => x.BaseHash);
            Property(x => x.SuggestedBlockSize);
            Property(x => x.MaximumRequestSize);
            Property(x => x.IsAutoBlockWidth);
            Property(x => x.FlyContainedLayersArray);
            Property(x => x.TileData);
            Property(x => x.IsMissingStrmi);
            Property(x => x.IsO3DMLVirtualLayer);
            Property(x => x.CacheCurrentIndex);
            Property(x => x.EncryptData);
            Property(x => x.NoCache);
            Property(x => x.ProjectVersionId);
            Property(x => x.MeshFeatures, m => m.Type<JsonType<Dictionary<int, MeshFeature>>>());
            Property(x => x.DataAdapterAttributes, m => m.Type<JsonType<List<LayerAttribute>>>());
            Property(x => x.DataAdapterLayerType, m => m.Type<JsonType<LayerType>>());
            Property(x => x.DataAdapterSRSList, m => m.Type<JsonType<List<string>>>());
            Property(x => x.DataAdapterProperties, m => m.Type<JsonType<SerializableStringDictionary<object>>>());
            Property(x => x.DataAdapterType);
            Property(x => x.DataAdapterDescription);
            Property(x => x.DataAdapterCacheVersion);
            Property(x => x.DataAdapterHasZValue);
            Property(x => x.SupportedSRS, m => m.Type<JsonType<List<string>>>());
            Property(x => x.SLMCGetInfo, m => m.Type<JsonType<JObject>>());
        }

        /// <summary>
        /// The two geographical informations of a layer, in columns named with their prefix.
        /// </summary>
        private static void GeoInformation(IComponentMapper<GeographicalInformation> c, string prefix, string projectionColumn)
        {
            c.Property(g => g.Width, m => m.Column(prefix + "Width"));
            c.Property(g => g.Height, m => m.Column(prefix + "Height"));
            c.Property(g => g.UppX, m => m.Column(prefix + "UppX"));
            c.Property(g => g.UppY, m => m.Column(prefix + "UppY"));
            c.Component(g => g.BoundingBox, b =>
            {
                b.Property(r => r.TopLeftX, m => m.Column(prefix + "TopLeftX"));
                b.Property(r => r.TopLeftY, m => m.Column(prefix + "TopLeftY"));
                b.Property(r => r.BottomRightX, m => m.Column(prefix + "BottomRightX"));
                b.Property(r => r.BottomRightY, m => m.Column(prefix + "BottomRightY"));
            });
            c.ManyToOne(g => g.ProjectionSource, m => m.Column(projectionColumn));
            c.ManyToOne(g => g.ProjectionWKTFull, m => m.Column(prefix + "ProjectionWKTFull"));
        }
    }

    public class FileRepositoryMap : EntityMap<FileRepository>
    {
        public FileRepositoryMap() : base("filerepository")
        {
            ManyToOne(x => x.CatalogItem);
            ManyToOne(x => x.UserUploaded);
            Property(x => x.FullPath);
            Property(x => x.FileName);
            Property(x => x.RelativePath);
            Property(x => x.FileSize);
            Property(x => x.ModifiedAt, m => m.Type<DateTimeTextType>());
            Property(x => x.FileHash);
            Property(x => x.FileModifiedAt);
            Property(x => x.IsComplete);
            Property(x => x.CreatedAt);
        }
    }

    public class LayerAccessMap : EntityMap<LayerAccess>
    {
        public LayerAccessMap() : base("layeraccesses")
        {
            ManyToOne(x => x.Layer, m => m.Column("LayerId"));
            ManyToOne(x => x.Access, m => m.Column("AccessTypeId"));
            ManyToOne(x => x.Site, m => m.Column("SiteId"));
            ManyToOne(x => x.Group, m => m.Column("GroupId"));
            ManyToOne(x => x.User, m => m.Column("UserId"));
        }
    }

    public class ProjectVersioningsMap : EntityMap<ProjectVersionings>
    {
        public ProjectVersioningsMap() : base("projectversionings")
        {
            ManyToOne(x => x.CatalogItem);
            ManyToOne(x => x.FileRepository);
            Property(x => x.FlyContainedLayersArray);
            Property(x => x.CreatedAt);
        }
    }

    public class AwaitingSpatialItemsMap : EntityMap<AwaitingSpatialItems>
    {
        public AwaitingSpatialItemsMap() : base("awaitingspatialitems")
        {
            Property(x => x.Session);
            Property(x => x.SpatialItemString);
        }
    }

    public class TE4WConfigFileMap : EntityMap<TE4WConfigFile>
    {
        public TE4WConfigFileMap() : base("te4wconfigfiles")
        {
            ManyToOne(x => x.Site);
            Property(x => x.Name);
            Property("XmlValueToDB", m => m.Column("XmlValue"));
            Property(x => x.EncryptionSalt);
            Property(x => x.IsBaseConfig);
            Property(x => x.CreatedAt);
            Property(x => x.ModifiedAt);
        }
    }

    public class TEFConfigFileMap : EntityMap<TEFConfigFile>
    {
        public TEFConfigFileMap() : base("tefconfigfiles")
        {
            ManyToOne(x => x.Site);
            Property(x => x.Name);
            Property("JsonValueToDB", m => m.Column("JsonValue"));
            Property(x => x.EncryptionSalt);
            Property(x => x.IsBaseConfig);
            Property(x => x.CreatedAt);
            Property(x => x.ModifiedAt);
        }
    }

    public class CustomFieldMap : EntityMap<CustomField>
    {
        public CustomFieldMap() : base("customfields")
        {
            Property(x => x.QueryName);
            Property(x => x.PropertyName);
            Property(x => x.FieldType);
            Property(x => x.Enabled);
        }
    }
}
