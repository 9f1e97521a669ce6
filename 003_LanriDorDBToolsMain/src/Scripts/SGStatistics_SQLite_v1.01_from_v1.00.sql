-- Statistics database, v1.00 to v1.01 (SQLite): sites, groups, users, layers and uploads filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(sites)]
-- [PostAction:FillGroups(groups)]
-- [PostAction:FillUsers(users)]
-- [PostAction:FillLayers(layers)]
-- [PostAction:FillUploadData(data)]
CREATE TABLE Sites (Id INTEGER PRIMARY KEY, SiteName TEXT);
CREATE TABLE Groups (Id INTEGER PRIMARY KEY, SiteId INTEGER, GroupName TEXT);
CREATE TABLE Users (Id INTEGER PRIMARY KEY, SiteId INTEGER, Username TEXT, UserRoleId INTEGER);
CREATE TABLE Layers (Id INTEGER PRIMARY KEY, SiteId INTEGER, LayerName TEXT, LayerType TEXT);
UPDATE Version SET Ver = 'v1.01';
