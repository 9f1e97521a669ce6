-- Messages database, version v1.00 (MySQL). [Run:Transaction]
CREATE TABLE version (Ver VARCHAR(20) NOT NULL);
INSERT INTO version (Ver) VALUES ('v1.00');

CREATE TABLE targetsites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE userroles (Id BIGINT PRIMARY KEY, UserRoleName TEXT);
CREATE TABLE severitytypes (Id BIGINT PRIMARY KEY, SeverityName TEXT);
-- The user roles (UserPermissionType, the catalog users' permissions) and severities (MessageLevel) the messages name
INSERT INTO userroles (Id, UserRoleName) VALUES (1, 'AccessPolicy'), (2, 'Viewer'), (3, 'Publisher'), (4, 'SiteAdmin'), (5, 'SuperAdmin'), (6, 'AppAdmin');
INSERT INTO severitytypes (Id, SeverityName) VALUES (1, 'Error'), (2, 'Warning'), (3, 'Info'), (4, 'Alert');
CREATE TABLE operationtypes (Id BIGINT PRIMARY KEY, OperationTypeName TEXT);
CREATE TABLE operations (Id BIGINT PRIMARY KEY, OperationName TEXT);
CREATE TABLE data (Id BIGINT AUTO_INCREMENT PRIMARY KEY, ExecutionDt TEXT, TargetSiteId BIGINT, OperatorSiteId BIGINT,
    OperatorGroupId BIGINT, OperatorUserId BIGINT, SeverityTypeId BIGINT, OperationTypeId BIGINT, OperationId BIGINT,
    ServerName TEXT, ServerIP TEXT, MessageTitle TEXT, Message TEXT);
