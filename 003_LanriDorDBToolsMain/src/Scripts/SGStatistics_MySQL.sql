-- Statistics database, version v1.00 (MySQL). [Run:Transaction]
CREATE TABLE version (Ver VARCHAR(20) NOT NULL);
INSERT INTO version (Ver) VALUES ('v1.00');

CREATE TABLE servicetypes (Id BIGINT PRIMARY KEY, ServiceTypeName TEXT);
CREATE TABLE data (Id BIGINT AUTO_INCREMENT PRIMARY KEY, LayerId BIGINT, ExecutionDt VARCHAR(20), ServiceType BIGINT,
    ServerName VARCHAR(100), ServerIP VARCHAR(100), DataSiteId BIGINT, GroupId BIGINT, UserId BIGINT, RequestIP VARCHAR(100), SessionId VARCHAR(100),
    IsPublicProject BIGINT DEFAULT 0, PublicProjectId BIGINT, TotalSize BIGINT, TotalRequests BIGINT,
    UploadFullPath VARCHAR(255), UploadFileName TEXT, FileOriginalSize BIGINT, TotalUploaded BIGINT);
CREATE UNIQUE INDEX Data_Hit ON data (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, UserId,
    RequestIP, SessionId, IsPublicProject, UploadFullPath);
CREATE UNIQUE INDEX Data_Upload ON data (UploadFullPath);
