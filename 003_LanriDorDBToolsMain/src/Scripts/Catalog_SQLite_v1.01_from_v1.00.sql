-- Catalog database, v1.00 to v1.01 (SQLite): layer rights move to LayerAccesses. [Run:Transaction]
-- [PostAction:FillNewAccessSchema()]
CREATE TABLE LayerAccesses (Id INTEGER PRIMARY KEY AUTOINCREMENT, LayerId INTEGER NOT NULL REFERENCES SpatialItems (Id),
    AccessTypeId INTEGER NOT NULL, SiteId INTEGER, GroupId INTEGER, UserId INTEGER);
UPDATE Version SET Ver = 'v1.01';
