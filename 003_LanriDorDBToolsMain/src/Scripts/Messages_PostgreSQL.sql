-- Messages database, version v1.00 (PostgreSQL). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE TargetSites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE UserRoles (Id BIGINT PRIMARY KEY, UserRoleName TEXT);
CREATE TABLE SeverityTypes (Id BIGINT PRIMARY KEY, SeverityName TEXT);
-- The user roles (UserPermissionType, the catalog users' permissions) and severities (MessageLevel) the messages name
INSERT INTO UserRoles (Id, UserRoleName) VALUES (1, 'AccessPolicy'), (2, 'Viewer'), (3, 'Publisher'), (4, 'SiteAdmin'), (5, 'SuperAdmin'), (6, 'AppAdmin');
INSERT INTO SeverityTypes (Id, SeverityName) VALUES (1, 'Error'), (2, 'Warning'), (3, 'Info'), (4, 'Alert');
CREATE TABLE OperationTypes (Id BIGINT PRIMARY KEY, OperationTypeName TEXT);
CREATE TABLE Operations (Id BIGINT PRIMARY KEY, OperationName TEXT);
CREATE TABLE Data (Id BIGSERIAL PRIMARY KEY, ExecutionDt TEXT, TargetSiteId BIGINT, OperatorSiteId BIGINT,
    OperatorGroupId BIGINT, OperatorUserId BIGINT, SeverityTypeId BIGINT, OperationTypeId BIGINT, OperationId BIGINT,
    ServerName TEXT, ServerIP TEXT, MessageTitle TEXT, Message TEXT);
