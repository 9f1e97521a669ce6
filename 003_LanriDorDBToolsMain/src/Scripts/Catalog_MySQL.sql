-- Catalog database, version v1.00 (MySQL). [Run:Transaction]
CREATE TABLE version (Ver VARCHAR(20) NOT NULL);
INSERT INTO version (Ver) VALUES ('v1.00');

CREATE TABLE sites (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE groups (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), Name TEXT NOT NULL);
CREATE TABLE users (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Site BIGINT REFERENCES sites (Id), GroupId BIGINT REFERENCES groups (Id),
    Username TEXT NOT NULL, Permission BIGINT NOT NULL DEFAULT 0);
CREATE TABLE layeraliases (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Alias TEXT NOT NULL,
    IsGlobalAlias BOOLEAN NOT NULL DEFAULT FALSE, IsDeleted BOOLEAN NOT NULL DEFAULT FALSE);
CREATE TABLE spatialitems (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT, Type TEXT, UserId BIGINT REFERENCES users (Id),
    SourceProjection TEXT, Alias1 BIGINT REFERENCES layeraliases (Id), Alias2 BIGINT REFERENCES layeraliases (Id),
    PublishLevelRead BIGINT, PublishLevelWrite BIGINT,
    AllowedSitesViewAccess TEXT, AllowedSitesEditAccess TEXT, AllowedGroupsViewAccess TEXT,
    AllowedGroupsEditAccess TEXT, AllowedUsersViewAccess TEXT, AllowedUsersEditAccess TEXT);
CREATE TABLE filerepository (Id BIGINT AUTO_INCREMENT PRIMARY KEY, CatalogItem BIGINT REFERENCES spatialitems (Id),
    UserUploaded BIGINT REFERENCES users (Id), FullPath TEXT, FileName TEXT, FileSize BIGINT, ModifiedAt TEXT);
CREATE TABLE awaitingspatialitems (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Name TEXT);
CREATE TABLE scanningoutputmessages (Id BIGINT AUTO_INCREMENT PRIMARY KEY, Message TEXT, RowModifiedAt TEXT);
