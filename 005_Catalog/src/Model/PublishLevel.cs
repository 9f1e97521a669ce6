using System;

namespace Catalog.Model
{
    /// <summary>
    /// A publish level row: who may read or write a layer. Its Id is the PublishLevelType value.
    /// </summary>
    [Serializable]
    public class PublishLevel : Entity
    {
        /// <summary>
        /// The level's name, the PublishLevelType member name.
        /// </summary>
        public virtual string Level { get; set; }

        public virtual string LevelDescription { get; set; }

        public virtual PublishLevelType LevelEnum => GetPublishLevelType();

        /// <summary>
        /// Sets the level; Id and Level follow the enum value.
        /// </summary>
        /// <returns>This instance</returns>
        public virtual PublishLevel SetType(PublishLevelType type)
        {
            ResetId((long)type);
            Level = type.ToString();
            return this;
        }

        /// <summary>
        /// Returns the level from the Id, or from the name while the Id is unset.
        /// </summary>
        public virtual PublishLevelType GetPublishLevelType()
        {
            if (Id <= 0)
                return Level == null ? PublishLevelType.None : (PublishLevelType)Enum.Parse(typeof(PublishLevelType), Level);
            return (PublishLevelType)Id;
        }
    }
}
