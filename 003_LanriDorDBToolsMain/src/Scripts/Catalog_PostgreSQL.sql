-- Catalog database, version v1.00 (PostgreSQL). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE Sites (Id BIGSERIAL PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE Groups (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), Name TEXT NOT NULL);
CREATE TABLE Users (Id BIGSERIAL PRIMARY KEY, Site BIGINT REFERENCES Sites (Id), GroupId BIGINT REFERENCES Groups (Id),
    Username TEXT NOT NULL, Permission BIGINT NOT NULL DEFAULT 0);
CREATE TABLE LayerAliases (Id BIGSERIAL PRIMARY KEY, Alias TEXT NOT NULL,
    IsGlobalAlias BOOLEAN NOT NULL DEFAULT FALSE, IsDeleted BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE SpatialItems (Id BIGSERIAL PRIMARY KEY, Name TEXT, Type TEXT, UserId BIGINT REFERENCES Users (Id),
    SourceProjection TEXT, Alias1 BIGINT REFERENCES LayerAliases (Id), Alias2 BIGINT REFERENCES LayerAliases (Id),
    PublishLevelRead BIGINT, PublishLevelWrite BIGINT,
    AllowedSitesViewAccess TEXT, AllowedSitesEditAccess TEXT, AllowedGroupsViewAccess TEXT,
    AllowedGroupsEditAccess TEXT, AllowedUsersViewAccess TEXT, AllowedUsersEditAccess TEXT);
CREATE TABLE FileRepository (Id BIGSERIAL PRIMARY KEY, CatalogItem BIGINT REFERENCES SpatialItems (Id),
    UserUploaded BIGINT REFERENCES Users (Id), FullPath TEXT, FileName TEXT, FileSize BIGINT, ModifiedAt TEXT);
CREATE TABLE AwaitingSpatialItems (Id BIGSERIAL PRIMARY KEY, Name TEXT);
CREATE TABLE ScanningOutputMessages (Id BIGSERIAL PRIMARY KEY, Message TEXT, RowModifiedAt TEXT);
