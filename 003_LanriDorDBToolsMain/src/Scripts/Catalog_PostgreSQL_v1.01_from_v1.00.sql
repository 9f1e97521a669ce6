-- Catalog database, v1.00 to v1.01 (PostgreSQL): layer rights move to LayerAccesses. [Run:Transaction]
-- [PostAction:FillNewAccessSchema()]
CREATE TABLE LayerAccesses (Id BIGSERIAL PRIMARY KEY, LayerId BIGINT NOT NULL REFERENCES SpatialItems (Id),
    AccessTypeId BIGINT NOT NULL, SiteId BIGINT, GroupId BIGINT, UserId BIGINT);
UPDATE Version SET Ver = 'v1.01';
