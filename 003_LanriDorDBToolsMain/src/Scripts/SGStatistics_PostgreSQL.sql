-- Statistics database, version v1.00 (PostgreSQL). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE ServiceTypes (Id BIGINT PRIMARY KEY, ServiceTypeName TEXT);
CREATE TABLE Data (Id BIGSERIAL PRIMARY KEY, LayerId BIGINT, ExecutionDt TEXT, ServiceType BIGINT,
    ServerName TEXT, ServerIP TEXT, DataSiteId BIGINT, GroupId BIGINT, UserId BIGINT, RequestIP TEXT, SessionId TEXT,
    IsPublicProject BIGINT DEFAULT 0, PublicProjectId BIGINT, TotalSize BIGINT, TotalRequests BIGINT,
    UploadFullPath TEXT, UploadFileName TEXT, FileOriginalSize BIGINT, TotalUploaded BIGINT);
CREATE UNIQUE INDEX Data_Hit ON Data (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, UserId,
    RequestIP, SessionId, IsPublicProject, UploadFullPath);
CREATE UNIQUE INDEX Data_Upload ON Data (UploadFullPath);
