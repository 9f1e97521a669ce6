-- Catalog database, v1.00 to v1.01 (MySQL): layer rights move to LayerAccesses. [Run:Transaction]
-- [PostAction:FillNewAccessSchema()]
CREATE TABLE layeraccesses (Id BIGINT AUTO_INCREMENT PRIMARY KEY, LayerId BIGINT NOT NULL REFERENCES spatialitems (Id),
    AccessTypeId BIGINT NOT NULL, SiteId BIGINT, GroupId BIGINT, UserId BIGINT);
UPDATE version SET Ver = 'v1.01';
