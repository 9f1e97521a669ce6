-- Messages database, v1.00 to v1.01 (MySQL): operators filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(operatorsites)]
-- [PostAction:FillGroups(operatorgroups)]
-- [PostAction:FillUsers(operatorusers)]
CREATE TABLE operatorsites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE operatorgroups (Id BIGINT PRIMARY KEY, SiteId BIGINT, GroupName TEXT);
CREATE TABLE operatorusers (Id BIGINT PRIMARY KEY, SiteId BIGINT, Username TEXT, UserRoleId BIGINT, LastSeenMessageId BIGINT);
UPDATE version SET Ver = 'v1.01';
