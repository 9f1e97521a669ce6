-- Statistics database, v1.00 to v1.01 (PostgreSQL): sites, groups, users, layers and uploads filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(sites)]
-- [PostAction:FillGroups(groups)]
-- [PostAction:FillUsers(users)]
-- [PostAction:FillLayers(layers)]
-- [PostAction:FillUploadData(data)]
CREATE TABLE Sites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE Groups (Id BIGINT PRIMARY KEY, SiteId BIGINT, GroupName TEXT);
CREATE TABLE Users (Id BIGINT PRIMARY KEY, SiteId BIGINT, Username TEXT, UserRoleId BIGINT);
CREATE TABLE Layers (Id BIGINT PRIMARY KEY, SiteId BIGINT, LayerName TEXT, LayerType TEXT);
UPDATE Version SET Ver = 'v1.01';
