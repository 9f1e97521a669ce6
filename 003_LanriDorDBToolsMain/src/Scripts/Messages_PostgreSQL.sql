-- Messages database, version v1.00 (PostgreSQL). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE TargetSites (Id BIGINT PRIMARY KEY, SiteName TEXT);
CREATE TABLE UserRoles (Id BIGINT PRIMARY KEY, UserRoleName TEXT);
CREATE TABLE SeverityTypes (Id BIGINT PRIMARY KEY, SeverityName TEXT);
CREATE TABLE OperationTypes (Id BIGINT PRIMARY KEY, OperationTypeName TEXT);
CREATE TABLE Operations (Id BIGINT PRIMARY KEY, OperationName TEXT);
CREATE TABLE Data (Id BIGSERIAL PRIMARY KEY, ExecutionDt TEXT, TargetSiteId BIGINT, OperatorSiteId BIGINT,
    OperatorGroupId BIGINT, OperatorUserId BIGINT, SeverityTypeId BIGINT, OperationTypeId BIGINT, OperationId BIGINT,
    ServerName TEXT, ServerIP TEXT, MessageTitle TEXT, Message TEXT);
