-- Catalog database, version v1.00 (MySQL). [Run:Transaction]
CREATE TABLE version (Ver VARCHAR(20) NOT NULL);
INSERT INTO version (Ver) VALUES ('v1.00');

CREATE TABLE sites (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT NOT NULL, Description TEXT, IsDefault BOOLEAN NOT NULL DEFAULT FALSE, IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate DATETIME,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0,
    IsTefPlusAllowed BOOLEAN NOT NULL DEFAULT FALSE, IsPublicProjectAllowed BOOLEAN NOT NULL DEFAULT FALSE, DateCreated DATETIME, TotalFileSize BIGINT NOT NULL DEFAULT 0);
CREATE TABLE groups (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), Name TEXT NOT NULL, Description TEXT, DataSourceId BIGINT,
    IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate DATETIME, LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0);
CREATE TABLE users (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), GroupId BIGINT REFERENCES groups (Id),
    Username TEXT NOT NULL, Permission BIGINT NOT NULL DEFAULT 0, DisplayName TEXT, IsActive BOOLEAN NOT NULL DEFAULT TRUE, ExpireDate DATETIME,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitSessionsValue BIGINT NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT FALSE, LimitStorageValueMB BIGINT NOT NULL DEFAULT 0, IsSGCloudUser BOOLEAN NOT NULL DEFAULT FALSE,
    AccessTokenKey TEXT, String1 TEXT, String2 TEXT, PasswordHash TEXT, PasswordSalt TEXT, Password TEXT, AllowNotifications BOOLEAN NOT NULL DEFAULT FALSE, GroupsMembership TEXT,
    PasswordNeverExpires BOOLEAN NOT NULL DEFAULT FALSE, PasswordChangeRequired BOOLEAN NOT NULL DEFAULT FALSE, PasswordChangedAt DATETIME);
CREATE TABLE layeraliases (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Alias TEXT NOT NULL, Site BIGINT REFERENCES sites (Id),
    IsGlobalAlias BOOLEAN NOT NULL DEFAULT FALSE, IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, Seq BIGINT NOT NULL DEFAULT 0);
CREATE TABLE spatialreferences (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Description TEXT, WellKnownText TEXT, IsLatLon BOOLEAN, IsWKTFull BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE spatialitems (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT, Type TEXT, UserId BIGINT REFERENCES users (Id),
    SourceProjection BIGINT, Alias1 BIGINT REFERENCES layeraliases (Id), Alias2 BIGINT REFERENCES layeraliases (Id),
    PublishLevelRead BIGINT, PublishLevelWrite BIGINT,
    AllowedSitesViewAccess TEXT, AllowedSitesEditAccess TEXT, AllowedGroupsViewAccess TEXT,
    AllowedGroupsEditAccess TEXT, AllowedUsersViewAccess TEXT, AllowedUsersEditAccess TEXT,
    Description TEXT, LayerName TEXT, RelativePath TEXT, SourceTableName TEXT, LayerTags TEXT, GuidId CHAR(36),
    IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, DeletedAt DATETIME, LayerCreatedAt DATETIME, LayerModifiedAt DATETIME, SourceCreatedAt DATETIME, SourceModifiedAt DATETIME,
    FileSize BIGINT NOT NULL DEFAULT 0, FeatureCount BIGINT NOT NULL DEFAULT 0, DataSourceId BIGINT, CategoryItem BIGINT, ResourcesFolderId BIGINT, IsPublicProject BOOLEAN NOT NULL DEFAULT FALSE,
    Metadata BIGINT, BaseHash TEXT, SuggestedBlockSize BIGINT NOT NULL DEFAULT 0, MaximumRequestSize BIGINT NOT NULL DEFAULT 0, IsAutoBlockWidth BOOLEAN NOT NULL DEFAULT FALSE,
    FlyContainedLayersArray TEXT, TileData TEXT, IsMissingStrmi BOOLEAN, IsO3DMLVirtualLayer BOOLEAN NOT NULL DEFAULT FALSE, CacheCurrentIndex BIGINT NOT NULL DEFAULT 0, EncryptData BOOLEAN NOT NULL DEFAULT FALSE, NoCache BOOLEAN NOT NULL DEFAULT FALSE, ProjectVersionId BIGINT NOT NULL DEFAULT 0, MeshFeatures TEXT,
    SourceWidth BIGINT DEFAULT 0, SourceHeight BIGINT DEFAULT 0, SourceUppX DOUBLE DEFAULT 0, SourceUppY DOUBLE DEFAULT 0, SourceTopLeftX DOUBLE DEFAULT 0, SourceTopLeftY DOUBLE DEFAULT 0,
    SourceBottomRightX DOUBLE DEFAULT 0, SourceBottomRightY DOUBLE DEFAULT 0, SourceProjectionWKTFull BIGINT,
    LatLonWidth BIGINT DEFAULT 0, LatLonHeight BIGINT DEFAULT 0, LatLonUppX DOUBLE DEFAULT 0, LatLonUppY DOUBLE DEFAULT 0, LatLonTopLeftX DOUBLE DEFAULT 0, LatLonTopLeftY DOUBLE DEFAULT 0,
    LatLonBottomRightX DOUBLE DEFAULT 0, LatLonBottomRightY DOUBLE DEFAULT 0, LatLonProjection BIGINT, LatLonProjectionWKTFull BIGINT,
    DataAdapterAttributes TEXT, DataAdapterLayerType TEXT, DataAdapterSRSList TEXT, DataAdapterProperties TEXT,
    DataAdapterType TEXT, DataAdapterDescription TEXT, DataAdapterCacheVersion BIGINT NOT NULL DEFAULT 0, DataAdapterHasZValue BOOLEAN NOT NULL DEFAULT FALSE,
    SupportedSRS TEXT, SLMCGetInfo TEXT);
CREATE TABLE filerepository (Id BIGINT AUTO_INCREMENT PRIMARY KEY, CatalogItem BIGINT REFERENCES spatialitems (Id),
    UserUploaded BIGINT REFERENCES users (Id), FullPath TEXT, FileName TEXT, FileSize BIGINT, ModifiedAt TEXT, FileHash TEXT, FileModifiedAt DATETIME,
    RelativePath TEXT, IsComplete BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt DATETIME);
CREATE TABLE awaitingspatialitems (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT, Session TEXT, SpatialItemString TEXT);
CREATE TABLE scanningoutputmessages (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Message TEXT, RowModifiedAt TEXT, ScanId TEXT, DataObjectString TEXT);

CREATE TABLE datasources (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT, Description TEXT, Site BIGINT, DataSourceType BIGINT NOT NULL DEFAULT 0, ConnPath TEXT,
    ConnServer TEXT, ConnPort TEXT, ConnDatabase TEXT, ConnServiceName TEXT, ConnUsername TEXT, ConnPassword TEXT,
    IsDeleted BOOLEAN NOT NULL DEFAULT FALSE, AutoScan BOOLEAN NOT NULL DEFAULT FALSE, AutoScanPeriod BIGINT NOT NULL DEFAULT 0, ForceScan BOOLEAN NOT NULL DEFAULT FALSE, LastScanAt DATETIME, SkipBBOXCalc BOOLEAN NOT NULL DEFAULT FALSE,
    DefaultCategory BIGINT, LastReadLevel BIGINT, LastWriteLevel BIGINT, LastReadSelectedEntities TEXT, LastWriteSelectedEntities TEXT);
CREATE TABLE datasourcedefaultowners (Id BIGINT AUTO_INCREMENT PRIMARY KEY, DataSourceId BIGINT, Owner BIGINT);
CREATE TABLE categories (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT, Path TEXT, OrderValue DOUBLE NOT NULL DEFAULT 0);
CREATE TABLE settings (Id BIGINT AUTO_INCREMENT PRIMARY KEY, `key` TEXT, Value TEXT, ValueType TEXT, Site BIGINT, IsGlobalSetting BOOLEAN NOT NULL DEFAULT FALSE, RowModifiedAt DATETIME);
CREATE TABLE projectversionings (Id BIGINT AUTO_INCREMENT PRIMARY KEY, CatalogItem BIGINT, FileRepository BIGINT, FlyContainedLayersArray TEXT, CreatedAt DATETIME);
CREATE TABLE sgtasks (Id BIGINT AUTO_INCREMENT PRIMARY KEY, TaskName TEXT, ItemId TEXT, Status BIGINT, ServerName TEXT, ServerIp TEXT,
    StartAt DATETIME, EndAt DATETIME, KeepAliveAt DATETIME);
CREATE TABLE formalmetadata (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Xml TEXT);
CREATE TABLE clustersettings (Id BIGINT AUTO_INCREMENT PRIMARY KEY, GlobalSessions TEXT);
CREATE TABLE customfields (Id BIGINT AUTO_INCREMENT PRIMARY KEY, QueryName TEXT, PropertyName TEXT, FieldType BIGINT NOT NULL DEFAULT 0, Enabled BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE te4wconfigfiles (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), Name TEXT, XmlValue LONGTEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt DATETIME, ModifiedAt DATETIME);
CREATE TABLE tefconfigfiles (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), Name TEXT, JsonValue LONGTEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT FALSE, CreatedAt DATETIME, ModifiedAt DATETIME);

CREATE TABLE publishlevels (Id BIGINT PRIMARY KEY, Level TEXT, LevelDescription TEXT);
INSERT INTO publishlevels (Id, Level, LevelDescription) VALUES (1, 'None', 'None'), (2, 'Private', 'Private'),
    (3, 'Group', 'Group'), (4, 'All', 'All'), (5, 'SelectedList', 'Selected list'), (6, 'Site', 'Site');
CREATE TABLE userpermissions (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO userpermissions (Id, Name, Description) VALUES (1, 'AccessPolicy', 'Access policy'), (2, 'Viewer', 'Viewer'), (3, 'Publisher', 'Publisher'),
    (4, 'SiteAdmin', 'Site administrator'), (5, 'SuperAdmin', 'Super administrator');
CREATE TABLE usercredentials (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO usercredentials (Id, Name, Description) VALUES (1, 'Forms', 'Forms'), (2, 'Windows', 'Windows'),
    (3, 'AD', 'AD'), (4, 'Custom', 'Custom');
CREATE TABLE accesstypes (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO accesstypes (Id, Name, Description) VALUES (1, 'View', 'View'), (2, 'Edit', 'Edit');
-- The preloaded default site (IsDefault), which the server's default data source and groups belong to
INSERT INTO sites (Name, Description, IsDefault, IsActive, ExpireDate, DateCreated) VALUES ('Default', 'Default site', TRUE, TRUE, '9999-12-31 00:00:00', CURRENT_TIMESTAMP);
-- Its base viewer configuration and its default group, as InitNewSite makes a new site's
INSERT INTO te4wconfigfiles (Site, Name, XmlValue, IsBaseConfig, CreatedAt, ModifiedAt) VALUES ((SELECT Id FROM sites WHERE IsDefault), 'DefaultKml',
    '<kml xmlns="http://www.opengis.net/kml/2.2"><Document/></kml>', TRUE, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
INSERT INTO groups (Site, Name, Description, IsActive, ExpireDate) VALUES ((SELECT Id FROM sites WHERE IsDefault), 'DefaultSiteGroup', 'Default group', TRUE, '9999-12-31 00:00:00');
-- The cache version settings the server's cache folders are named after.
INSERT INTO settings (`key`, Value, ValueType, IsGlobalSetting) VALUES ('B3DMCacheVersion', '1', 'Int32', TRUE), ('FeatureCacheVersion', '1', 'Int32', TRUE), ('TGCacheVersion', '1', 'Int32', TRUE);
CREATE TABLE taskstatuses (Id BIGINT PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO taskstatuses (Id, Name, Description) VALUES (1, 'Pending', 'Pending'), (2, 'Working', 'Working'),
    (3, 'Succeed', 'Succeed'), (4, 'Failed', 'Failed');
