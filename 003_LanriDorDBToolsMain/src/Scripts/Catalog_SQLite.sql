-- Catalog database, version v1.00 (SQLite). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE Sites (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, Description TEXT, IsDefault BOOLEAN NOT NULL DEFAULT 0, IsActive BOOLEAN NOT NULL DEFAULT 1, ExpireDate DATETIME,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT 0, LimitSessionsValue INTEGER NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT 0, LimitStorageValueMB INTEGER NOT NULL DEFAULT 0,
    IsTefPlusAllowed BOOLEAN NOT NULL DEFAULT 0, IsPublicProjectAllowed BOOLEAN NOT NULL DEFAULT 0, DateCreated DATETIME, TotalFileSize INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Groups (Id INTEGER PRIMARY KEY AUTOINCREMENT, Site INTEGER REFERENCES Sites (Id), Name TEXT NOT NULL, Description TEXT, DataSourceId INTEGER,
    IsActive BOOLEAN NOT NULL DEFAULT 1, ExpireDate DATETIME, LimitSessionsFlag BOOLEAN NOT NULL DEFAULT 0, LimitSessionsValue INTEGER NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT 0, LimitStorageValueMB INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Site INTEGER REFERENCES Sites (Id), GroupId INTEGER REFERENCES Groups (Id),
    Username TEXT NOT NULL, Permission INTEGER NOT NULL DEFAULT 0, DisplayName TEXT, IsActive BOOLEAN NOT NULL DEFAULT 1, ExpireDate DATETIME,
    LimitSessionsFlag BOOLEAN NOT NULL DEFAULT 0, LimitSessionsValue INTEGER NOT NULL DEFAULT 0, LimitStorageFlag BOOLEAN NOT NULL DEFAULT 0, LimitStorageValueMB INTEGER NOT NULL DEFAULT 0, IsSGCloudUser BOOLEAN NOT NULL DEFAULT 0,
    AccessTokenKey TEXT, String1 TEXT, String2 TEXT, PasswordHash TEXT, PasswordSalt TEXT, Password TEXT, AllowNotifications BOOLEAN NOT NULL DEFAULT 0, GroupsMembership TEXT,
    PasswordNeverExpires BOOLEAN NOT NULL DEFAULT 0, PasswordChangeRequired BOOLEAN NOT NULL DEFAULT 0, PasswordChangedAt DATETIME);
CREATE TABLE LayerAliases (Id INTEGER PRIMARY KEY AUTOINCREMENT, Alias TEXT NOT NULL, Site INTEGER REFERENCES Sites (Id),
    IsGlobalAlias BOOLEAN NOT NULL DEFAULT 0, IsDeleted BOOLEAN NOT NULL DEFAULT 0, Seq INTEGER NOT NULL DEFAULT 0);
CREATE TABLE SpatialReferences (Id INTEGER PRIMARY KEY AUTOINCREMENT, Description TEXT, WellKnownText TEXT, IsLatLon BOOLEAN, IsWKTFull BOOLEAN NOT NULL DEFAULT 0);
CREATE TABLE SpatialItems (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Type TEXT, UserId INTEGER REFERENCES Users (Id),
    SourceProjection INTEGER, Alias1 INTEGER REFERENCES LayerAliases (Id), Alias2 INTEGER REFERENCES LayerAliases (Id),
    PublishLevelRead INTEGER, PublishLevelWrite INTEGER,
    AllowedSitesViewAccess TEXT, AllowedSitesEditAccess TEXT, AllowedGroupsViewAccess TEXT,
    AllowedGroupsEditAccess TEXT, AllowedUsersViewAccess TEXT, AllowedUsersEditAccess TEXT,
    Description TEXT, LayerName TEXT, RelativePath TEXT, SourceTableName TEXT, LayerTags TEXT, GuidId GUID,
    IsDeleted BOOLEAN NOT NULL DEFAULT 0, DeletedAt DATETIME, LayerCreatedAt DATETIME, LayerModifiedAt DATETIME, SourceCreatedAt DATETIME, SourceModifiedAt DATETIME,
    FileSize INTEGER NOT NULL DEFAULT 0, FeatureCount INTEGER NOT NULL DEFAULT 0, DataSourceId INTEGER, CategoryItem INTEGER, ResourcesFolderId INTEGER, IsPublicProject BOOLEAN NOT NULL DEFAULT 0,
    Metadata INTEGER, BaseHash TEXT, SuggestedBlockSize INTEGER NOT NULL DEFAULT 0, MaximumRequestSize INTEGER NOT NULL DEFAULT 0, IsAutoBlockWidth BOOLEAN NOT NULL DEFAULT 0,
    FlyContainedLayersArray TEXT, TileData TEXT, IsMissingStrmi BOOLEAN, IsO3DMLVirtualLayer BOOLEAN NOT NULL DEFAULT 0, CacheCurrentIndex INTEGER NOT NULL DEFAULT 0, EncryptData BOOLEAN NOT NULL DEFAULT 0, NoCache BOOLEAN NOT NULL DEFAULT 0, ProjectVersionId INTEGER NOT NULL DEFAULT 0, MeshFeatures TEXT,
    SourceWidth INTEGER DEFAULT 0, SourceHeight INTEGER DEFAULT 0, SourceUppX REAL DEFAULT 0, SourceUppY REAL DEFAULT 0, SourceTopLeftX REAL DEFAULT 0, SourceTopLeftY REAL DEFAULT 0,
    SourceBottomRightX REAL DEFAULT 0, SourceBottomRightY REAL DEFAULT 0, SourceProjectionWKTFull INTEGER,
    LatLonWidth INTEGER DEFAULT 0, LatLonHeight INTEGER DEFAULT 0, LatLonUppX REAL DEFAULT 0, LatLonUppY REAL DEFAULT 0, LatLonTopLeftX REAL DEFAULT 0, LatLonTopLeftY REAL DEFAULT 0,
    LatLonBottomRightX REAL DEFAULT 0, LatLonBottomRightY REAL DEFAULT 0, LatLonProjection INTEGER, LatLonProjectionWKTFull INTEGER,
    DataAdapterAttributes TEXT, DataAdapterLayerType TEXT, DataAdapterSRSList TEXT, DataAdapterProperties TEXT,
    DataAdapterType TEXT, DataAdapterDescription TEXT, DataAdapterCacheVersion INTEGER NOT NULL DEFAULT 0, DataAdapterHasZValue BOOLEAN NOT NULL DEFAULT 0,
    SupportedSRS TEXT, SLMCGetInfo TEXT);
CREATE TABLE FileRepository (Id INTEGER PRIMARY KEY AUTOINCREMENT, CatalogItem INTEGER REFERENCES SpatialItems (Id),
    UserUploaded INTEGER REFERENCES Users (Id), FullPath TEXT, FileName TEXT, FileSize INTEGER, ModifiedAt TEXT, FileHash TEXT, FileModifiedAt DATETIME,
    RelativePath TEXT, IsComplete BOOLEAN NOT NULL DEFAULT 0, CreatedAt DATETIME);
CREATE TABLE AwaitingSpatialItems (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Session TEXT, SpatialItemString TEXT);
CREATE TABLE ScanningOutputMessages (Id INTEGER PRIMARY KEY AUTOINCREMENT, Message TEXT, RowModifiedAt TEXT, ScanId TEXT, DataObjectString TEXT);

CREATE TABLE DataSources (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Description TEXT, Site INTEGER, DataSourceType INTEGER NOT NULL DEFAULT 0, ConnPath TEXT,
    ConnServer TEXT, ConnPort TEXT, ConnDatabase TEXT, ConnServiceName TEXT, ConnUsername TEXT, ConnPassword TEXT,
    IsDeleted BOOLEAN NOT NULL DEFAULT 0, AutoScan BOOLEAN NOT NULL DEFAULT 0, AutoScanPeriod INTEGER NOT NULL DEFAULT 0, ForceScan BOOLEAN NOT NULL DEFAULT 0, LastScanAt DATETIME, SkipBBOXCalc BOOLEAN NOT NULL DEFAULT 0,
    DefaultCategory INTEGER, LastReadLevel INTEGER, LastWriteLevel INTEGER, LastReadSelectedEntities TEXT, LastWriteSelectedEntities TEXT);
CREATE TABLE DataSourceDefaultOwners (Id INTEGER PRIMARY KEY AUTOINCREMENT, DataSourceId INTEGER, Owner INTEGER);
CREATE TABLE Categories (Id INTEGER PRIMARY KEY AUTOINCREMENT, Site INTEGER, Path TEXT, OrderValue REAL NOT NULL DEFAULT 0);
CREATE TABLE Settings (Id INTEGER PRIMARY KEY AUTOINCREMENT, "key" TEXT, Value TEXT, ValueType TEXT, Site INTEGER, IsGlobalSetting BOOLEAN NOT NULL DEFAULT 0, RowModifiedAt DATETIME);
CREATE TABLE ProjectVersionings (Id INTEGER PRIMARY KEY AUTOINCREMENT, CatalogItem INTEGER, FileRepository INTEGER, FlyContainedLayersArray TEXT, CreatedAt DATETIME);
CREATE TABLE SGTasks (Id INTEGER PRIMARY KEY AUTOINCREMENT, TaskName TEXT, ItemId TEXT, Status INTEGER, ServerName TEXT, ServerIp TEXT,
    StartAt DATETIME, EndAt DATETIME, KeepAliveAt DATETIME);
CREATE TABLE FormalMetadata (Id INTEGER PRIMARY KEY AUTOINCREMENT, Xml TEXT);
CREATE TABLE ClusterSettings (Id INTEGER PRIMARY KEY AUTOINCREMENT, GlobalSessions TEXT);
CREATE TABLE CustomFields (Id INTEGER PRIMARY KEY AUTOINCREMENT, QueryName TEXT, PropertyName TEXT, FieldType INTEGER NOT NULL DEFAULT 0, Enabled BOOLEAN NOT NULL DEFAULT 0);
CREATE TABLE TE4WConfigFiles (Id INTEGER PRIMARY KEY AUTOINCREMENT, Site INTEGER REFERENCES Sites (Id), Name TEXT, XmlValue TEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT 0, CreatedAt DATETIME, ModifiedAt DATETIME);
CREATE TABLE TEFConfigFiles (Id INTEGER PRIMARY KEY AUTOINCREMENT, Site INTEGER REFERENCES Sites (Id), Name TEXT, JsonValue TEXT, EncryptionSalt TEXT,
    IsBaseConfig BOOLEAN NOT NULL DEFAULT 0, CreatedAt DATETIME, ModifiedAt DATETIME);

CREATE TABLE PublishLevels (Id INTEGER PRIMARY KEY, Level TEXT, LevelDescription TEXT);
INSERT INTO PublishLevels (Id, Level, LevelDescription) VALUES (1, 'None', 'None'), (2, 'Private', 'Private'),
    (3, 'Group', 'Group'), (4, 'All', 'All'), (5, 'SelectedList', 'Selected list'), (6, 'Site', 'Site');
CREATE TABLE UserPermissions (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO UserPermissions (Id, Name, Description) VALUES (1, 'AccessPolicy', 'Access policy'), (2, 'Viewer', 'Viewer'), (3, 'Publisher', 'Publisher'),
    (4, 'SiteAdmin', 'Site administrator'), (5, 'SuperAdmin', 'Super administrator');
CREATE TABLE UserCredentials (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO UserCredentials (Id, Name, Description) VALUES (1, 'Forms', 'Forms'), (2, 'Windows', 'Windows'),
    (3, 'AD', 'AD'), (4, 'Custom', 'Custom');
CREATE TABLE AccessTypes (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO AccessTypes (Id, Name, Description) VALUES (1, 'View', 'View'), (2, 'Edit', 'Edit');
-- The preloaded default site (IsDefault), which the server's default data source and groups belong to
INSERT INTO Sites (Name, Description, IsDefault, IsActive, ExpireDate, DateCreated) VALUES ('Default', 'Default site', TRUE, TRUE, '9999-12-31 00:00:00', CURRENT_TIMESTAMP);
-- Its base viewer configuration and its default group, as InitNewSite makes a new site's
INSERT INTO TE4WConfigFiles (Site, Name, XmlValue, IsBaseConfig, CreatedAt, ModifiedAt) VALUES ((SELECT Id FROM Sites WHERE IsDefault), 'DefaultKml',
    '<kml xmlns="http://www.opengis.net/kml/2.2"><Document/></kml>', TRUE, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);
INSERT INTO Groups (Site, Name, Description, IsActive, ExpireDate) VALUES ((SELECT Id FROM Sites WHERE IsDefault), 'DefaultSiteGroup', 'Default group', TRUE, '9999-12-31 00:00:00');
-- The cache version settings the server's cache folders are named after.
INSERT INTO Settings ("key", Value, ValueType, IsGlobalSetting) VALUES ('B3DMCacheVersion', '1', 'Int32', TRUE), ('FeatureCacheVersion', '1', 'Int32', TRUE), ('TGCacheVersion', '1', 'Int32', TRUE);
CREATE TABLE TaskStatuses (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO TaskStatuses (Id, Name, Description) VALUES (1, 'Pending', 'Pending'), (2, 'Working', 'Working'),
    (3, 'Succeed', 'Succeed'), (4, 'Failed', 'Failed');
