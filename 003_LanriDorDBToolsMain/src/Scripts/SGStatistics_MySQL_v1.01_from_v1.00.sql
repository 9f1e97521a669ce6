-- Statistics database, v1.00 to v1.01 (MySQL): sites, groups, users, layers and uploads filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(sites)]
-- [PostAction:FillGroups(groups)]
-- [PostAction:FillUsers(users)]
-- [PostAction:FillLayers(layers)]
-- [PostAction:FillUploadData(data)]
CREATE TABLE sites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE groups (Id BIGINT PRIMARY KEY, SiteId BIGINT, GroupName TEXT);
CREATE TABLE users (Id BIGINT PRIMARY KEY, SiteId BIGINT, Username TEXT, UserRoleId BIGINT);
CREATE TABLE layers (Id BIGINT PRIMARY KEY, SiteId BIGINT, LayerName TEXT, LayerType TEXT);
UPDATE version SET Ver = 'v1.01';
