-- Catalog database, version v1.00 (PostgreSQL). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE Sites (Id BIGSERIAL PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, IsDefault BOOLEAN NOT NULL DEFAULT FALSE, IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate TIMESTAMP,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0,
    IsTefPlusAllowed BOOLEAN NOT NULL DEFAULT FALSE, IsPublicProjectAllowed BOOLEAN NOT NULL DEFAULT FALSE, DateCreated TIMESTAMP, TotalFileSize BIGINT NOT NULL DEFAULT 0);
CREATE TABLE Groups (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), Name TEXT NOT NULL, Description TEXT, DataSourceId BIGINT,
    IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate TIMESTAMP, LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0);
CREATE TABLE Users (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), GroupId BIGINT REFERENCES Groups (Id),
    Username TEXT NOT NULL, Permission BIGINT NOT NULL DEFAULT 0, DisplayName TEXT, IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate TIMESTAMP,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0, IsSGCloudUser BOOLEAN NOT NULL DEFAULT FALSE,
    AccessTokenKey TEXT, String1 TEXT, String2 TEXT, PasswordHash TEXT, PasswordSalt TEXT, Password TEXT, AllowNotifications BOOLEAN NOT NULL DEFAULT FALSE, GroupsMembership TEXT,
    PasswordNeverExpires BOOLEAN NOT NULL DEFAULT FALSE, PasswordChangeRequired BOOLEAN NOT NULL DEFAULT FALSE, PasswordChangedAt TIMESTAMP);
CREATE TABLE LayerAliases (Id BIGSERIAL PRIMARY KEY, Alias TEXT NOT NULL, Site BIGINT REFERENCES Sites (Id),
    IsGlobalAlias BOOLEAN NOT NULL DEFAULT FALSE, IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, Seq BIGINT NOT NULL DEFAULT 0);
CREATE TABLE SpatialReferences (Id BIGSERIAL PRIMARY KEY, Description TEXT, WellKnownText TEXT, IsLatLon BOOLEAN, IsWKTFull BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE SpatialItems (Id BIGSERIAL PRIMARY KEY, Name TEXT, Type TEXT, UserId BIGINT REFERENCES Users (Id),
    SourceProjection BIGINT, Alias1 BIGINT REFERENCES LayerAliases (Id), Alias2 BIGINT REFERENCES LayerAliases (Id),
    PublishLevelRead BIGINT, PublishLevelWrite BIGINT,
    AllowedSitesViewAccess TEXT, AllowedSitesEditAccess TEXT, AllowedGroupsViewAccess TEXT,
    AllowedGroupsEditAccess TEXT, AllowedUsersViewAccess TEXT, AllowedUsersEditAccess TEXT,
    Description TEXT, LayerName TEXT, RelativePath TEXT, SourceTableName TEXT, LayerTags TEXT, GuidId UUID,
    IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, DeletedAt TIMESTAMP, LayerCreatedAt TIMESTAMP, LayerModifiedAt TIMESTAMP, SourceCreatedAt TIMESTAMP, SourceModifiedAt TIMESTAMP,
    FileSize BIGINT NOT NULL DEFAULT 0, FeatureCount BIGINT NOT NULL DEFAULT 0, DataSourceId BIGINT, CategoryItem BIGINT, ResourcesFolderId BIGINT, IsPublicProject BOOLEAN NOT NULL DEFAULT FALSE,
    Metadata BIGINT, BaseHash TEXT, SuggestedBlockSize BIGINT NOT NULL DEFAULT 0, MaximumRequestSize BIGINT NOT NULL DEFAULT 0, IsAutoBlockWidth BOOLEAN NOT NULL DEFAULT FALSE,
    FlyContainedLayersArray TEXT, TileData TEXT, IsMissingStrmi BOOLEAN, IsO3DMLVirtualLayer BOOLEAN NOT NULL DEFAULT FALSE, CacheCurrentIndex BIGINT NOT NULL DEFAULT 0, EncryptData BOOLEAN NOT NULL DEFAULT FALSE, NoCache BOOLEAN NOT NULL DEFAULT FALSE, ProjectVersionId BIGINT NOT NULL DEFAULT 0, MeshFeatures TEXT,
    SourceWidth BIGINT DEFAULT 0, SourceHeight BIGINT DEFAULT 0, SourceUppX DOUBLE PRECISION DEFAULT 0, SourceUppY DOUBLE PRECISION DEFAULT 0, SourceTopLeftX DOUBLE PRECISION DEFAULT 0, SourceTopLeftY DOUBLE PRECISION DEFAULT 0,
    SourceBottomRightX DOUBLE PRECISION DEFAULT 0, SourceBottomRightY DOUBLE PRECISION DEFAULT 0, SourceProjectionWKTFull BIGINT,
    LatLonWidth BIGINT DEFAULT 0, LatLonHeight BIGINT DEFAULT 0, LatLonUppX DOUBLE PRECISION DEFAULT 0, LatLonUppY DOUBLE PRECISION DEFAULT 0, LatLonTopLeftX DOUBLE PRECISION DEFAULT 0, LatLonTopLeftY DOUBLE PRECISION DEFAULT 0,
    LatLonBottomRightX DOUBLE PRECISION DEFAULT 0, LatLonBottomRightY DOUBLE PRECISION DEFAULT 0, LatLonProjection BIGINT, LatLonProjectionWKTFull BIGINT,
    DataAdapterAttributes TEXT, DataAdapterLayerType TEXT, DataAdapterSRSList TEXT, DataAdapterProperties TEXT,
    DataAdapterType TEXT, DataAdapterDescription TEXT, DataAdapterCacheVersion BIGINT NOT NULL DEFAULT 0, DataAdapterHasZValue BOOLEAN NOT NULL DEFAULT FALSE,
    SupportedSRS TEXT, SLMCGetInfo TEXT);
CREATE TABLE FileRepository (Id BIGSERIAL PRIMARY KEY, CatalogItem BIGINT REFERENCES SpatialItems (Id),
    UserUploaded BIGINT REFERENCES Users (Id), FullPath TEXT, FileName TEXT, FileSize BIGINT, ModifiedAt TEXT, FileHash TEXT, FileModifiedAt TIMESTAMP,
    RelativePath TEXT, IsComplete BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt TIMESTAMP);
CREATE TABLE AwaitingSpatialItems (Id BIGSERIAL PRIMARY KEY, Name TEXT, Session TEXT, SpatialItemString TEXT);
CREATE TABLE ScanningOutputMessages (Id BIGSERIAL PRIMARY KEY, Message TEXT, RowModifiedAt TEXT, ScanId TEXT, DataObjectString TEXT);

CREATE TABLE DataSources (Id BIGSERIAL PRIMARY KEY, Name TEXT, Description TEXT, Site BIGINT, DataSourceType BIGINT NOT NULL DEFAULT 0, ConnPath TEXT,
    ConnServer TEXT, ConnPort TEXT, ConnDatabase TEXT, ConnServiceName TEXT, ConnUsername TEXT, ConnPassword TEXT,
    IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, AutoScan BOOLEAN NOT NULL DEFAULT FALSE, AutoScanPeriod BIGINT NOT NULL DEFAULT 0, ForceScan BOOLEAN NOT NULL DEFAULT FALSE, LastScanAt TIMESTAMP, SkipBBOXCalc BOOLEAN NOT NULL DEFAULT FALSE,
    DefaultCategory BIGINT, LastReadLevel BIGINT, LastWriteLevel BIGINT, LastReadSelectedEntities TEXT, LastWriteSelectedEntities TEXT);
CREATE TABLE DataSourceDefaultOwners (Id BIGSERIAL PRIMARY KEY, DataSourceId BIGINT, Owner BIGINT);
CREATE TABLE Categories (Id BIGSERIAL PRIMARY KEY, Site BIGINT, Path TEXT, OrderValue DOUBLE PRECISION NOT NULL DEFAULT 0);
CREATE TABLE Settings (Id BIGSERIAL PRIMARY KEY, "key" TEXT, Value TEXT, ValueType TEXT, Site BIGINT, IsGlobalSetting BOOLEAN NOT NULL DEFAULT FALSE, RowModifiedAt TIMESTAMP);
CREATE TABLE ProjectVersionings (Id BIGSERIAL PRIMARY KEY, CatalogItem BIGINT, FileRepository BIGINT, FlyContainedLayersArray TEXT, CreatedAt TIMESTAMP);
CREATE TABLE SGTasks (Id BIGSERIAL PRIMARY KEY, TaskName TEXT, ItemId TEXT, Status BIGINT, ServerName TEXT, ServerIp TEXT,
    StartAt TIMESTAMP, EndAt TIMESTAMP, KeepAliveAt TIMESTAMP);
CREATE TABLE FormalMetadata (Id BIGSERIAL PRIMARY KEY, Xml TEXT);
CREATE TABLE ClusterSettings (Id BIGSERIAL PRIMARY KEY, GlobalSessions TEXT);
CREATE TABLE CustomFields (Id BIGSERIAL PRIMARY KEY, QueryName TEXT, PropertyName TEXT, FieldType BIGINT NOT NULL DEFAULT 0, Enabled BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE TE4WConfigFiles (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), Name TEXT, XmlValue TEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt TIMESTAMP, ModifiedAt TIMESTAMP);
CREATE TABLE TEFConfigFiles (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), Name TEXT, JsonValue TEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt TIMESTAMP, ModifiedAt TIMESTAMP);

CREATE TABLE PublishLevels (Id BIGINT PRIMARY KEY, Level TEXT, LevelDescription TEXT);
INSERT INTO PublishLevels (Id, Level, LevelDescription) VALUES (1, 'None', 'None'), (2, 'Private', 'Private'),
    (3, 'Group', 'Group'), (4, 'All', 'All'), (5, 'SelectedList', 'Selected list'), (6, 'Site', 'Site');
CREATE TABLE UserPermissions (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO UserPermissions (Id, Name, Description) VALUES (1, 'AccessPolicy', 'Access policy'), (2, 'Viewer', 'Viewer'), (3, 'Publisher', 'Publisher'),
    (4, 'SiteAdmin', 'Site administrator'), (5, 'SuperAdmin', 'Super administrator');
CREATE TABLE UserCredentials (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO UserCredentials (Id, Name, Description) VALUES (1, 'Forms', 'Forms'), (2, 'Windows', 'Windows'),
    (3, 'AD', 'AD'), (4, 'Custom', 'Custom');
CREATE TABLE AccessTypes (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO AccessTypes (Id, Name, Description) VALUES (1, 'View', 'View'), (2, 'Edit', 'Edit');
-- The preloaded default site (IsDefault), which the server's default data source and groups belong to
INSERT INTO Sites (Name, Description, IsDefault, IsActive, ExpireDate, DateCreated) VALUES ('Default', 'Default site', TRUE, TRUE, '9999-12-31 00:00:00', CURRENT_TIMESTAMP);
-- Its base viewer configuration and its default group, as InitNewSite makes a new site's
INSERT INTO TE4WConfigFiles (Site, Name, XmlValue, IsBaseConfig, CreatedAt, ModifiedAt) VALUES ((SELECT Id FROM Sites WHERE IsDefault), 'DefaultKml',
    '<kml xmlns="http://www.opengis.net/kml/2.2"><Document/></kml>', TRUE, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
INSERT INTO Groups (Site, Name, Description, IsActive, ExpireDate) VALUES ((SELECT Id FROM Sites WHERE IsDefault), 'DefaultSiteGroup', 'Default group', TRUE, '9999-12-31 00:00:00');
-- The cache version settings the server's cache folders are named after.
INSERT INTO Settings ("key", Value, ValueType, IsGlobalSetting) VALUES ('B3DMCacheVersion', '1', 'Int32', TRUE), ('FeatureCacheVersion', '1', 'Int32', TRUE), ('TGCacheVersion', '1', 'Int32', TRUE);
CREATE TABLE TaskStatuses (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO TaskStatuses (Id, Name, Description) VALUES (1, 'Pending', 'Pending'), (2, 'Working', 'Working'),
    (3, 'Succeed', 'Succeed'), (4, 'Failed', 'Failed');
