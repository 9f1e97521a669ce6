-- Messages database, version v1.00 (SQLite). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE TargetSites (Id INTEGER PRIMARY KEY, SiteName TEXT);
CREATE TABLE UserRoles (Id INTEGER PRIMARY KEY, UserRoleName TEXT);
CREATE TABLE SeverityTypes (Id INTEGER PRIMARY KEY, SeverityName TEXT);
-- The user roles (UserPermissionType, the catalog users' permissions) and severities (MessageLevel) the messages name
INSERT INTO UserRoles (Id, UserRoleName) VALUES (1, 'AccessPolicy'), (2, 'Viewer'), (3, 'Publisher'), (4, 'SiteAdmin'), (5, 'SuperAdmin'), (6, 'AppAdmin');
INSERT INTO SeverityTypes (Id, SeverityName) VALUES (1, 'Error'), (2, 'Warning'), (3, 'Info'), (4, 'Alert');
CREATE TABLE OperationTypes (Id INTEGER PRIMARY KEY, OperationTypeName TEXT);
CREATE TABLE Operations (Id INTEGER PRIMARY KEY, OperationName TEXT);
CREATE TABLE Data (Id INTEGER PRIMARY KEY AUTOINCREMENT, ExecutionDt TEXT, TargetSiteId INTEGER, OperatorSiteId INTEGER,
    OperatorGroupId INTEGER, OperatorUserId INTEGER, SeverityTypeId INTEGER, OperationTypeId INTEGER, OperationId INTEGER,
    ServerName TEXT, ServerIP TEXT, MessageTitle TEXT, Message TEXT);
