-- Statistics database, version v1.00 (SQLite). [Run:Transaction]
CREATE TABLE Version (Ver TEXT NOT NULL);
INSERT INTO Version (Ver) VALUES ('v1.00');

CREATE TABLE ServiceTypes (Id INTEGER PRIMARY KEY, ServiceTypeName TEXT);
CREATE TABLE Data (Id INTEGER PRIMARY KEY AUTOINCREMENT, LayerId INTEGER, ExecutionDt TEXT, ServiceType INTEGER,
    ServerName TEXT, ServerIP TEXT, DataSiteId INTEGER, GroupId INTEGER, UserId INTEGER, RequestIP TEXT, SessionId TEXT,
    IsPublicProject INTEGER DEFAULT 0, PublicProjectId INTEGER, TotalSize INTEGER, TotalRequests INTEGER,
    UploadFullPath TEXT, UploadFileName TEXT, FileOriginalSize INTEGER, TotalUploaded INTEGER);
CREATE UNIQUE INDEX Data_Hit ON Data (LayerId, ExecutionDt, ServiceType, ServerName, ServerIP, DataSiteId, UserId,
    RequestIP, SessionId, IsPublicProject, UploadFullPath);
CREATE UNIQUE INDEX Data_Upload ON Data (UploadFullPath);
