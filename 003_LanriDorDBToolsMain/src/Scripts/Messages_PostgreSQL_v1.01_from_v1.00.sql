-- Messages database, v1.00 to v1.01 (PostgreSQL): operators filled from the catalog. [Run:Transaction]
-- [PostAction:FillSites(operatorsites)]
-- [PostAction:FillGroups(operatorgroups)]
-- [PostAction:FillUsers(operatorusers)]
CREATE TABLE OperatorSites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE OperatorGroups (Id BIGINT PRIMARY KEY, SiteId BIGINT, GroupName TEXT);
CREATE TABLE OperatorUsers (Id BIGINT PRIMARY KEY, SiteId BIGINT, Username TEXT, UserRoleId BIGINT, LastSeenMessageId BIGINT);
UPDATE Version SET Ver = 'v1.01';
