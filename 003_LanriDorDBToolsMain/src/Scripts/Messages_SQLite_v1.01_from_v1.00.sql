-- Messages database, v1.00 to v1.01 (SQLite): operators filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(operatorsites)]
-- [PostAction:FillGroups(operatorgroups)]
-- [PostAction:FillUsers(operatorusers)]
CREATE TABLE OperatorSites (Id INTEGER PRIMARY KEY, SiteName TEXT);
CREATE TABLE OperatorGroups (Id INTEGER PRIMARY KEY, SiteId INTEGER, GroupName TEXT);
CREATE TABLE OperatorUsers (Id INTEGER PRIMARY KEY, SiteId INTEGER, Username TEXT, UserRoleId INTEGER, LastSeenMessageId INTEGER);
UPDATE Version SET Ver = 'v1.01';
