using Catalog.Model;

namespace Catalog.Model
{
    /// <summary>
    /// THis class is used to update catalog item on the catalog DB incase of Update..
    /// </summary>
    public class UpdateItem
    {
        /// <summary>
        /// Gets or sets the update type || <see cref="UpdateTypeEnum"/>)
        /// </summary>
        public UpdateTypeEnum UpdateType { get; set; }
        /// <summary>
        /// Gets or sets the catalog Item || <see cref="Entity"/>)
        /// </summary>
        public Entity Item { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="updateType"><see cref="UpdateTypeEnum"/> updateType</param>
        /// <param name="item"><see cref="Entity"/> itemToUpdate</param>
        public UpdateItem(UpdateTypeEnum updateType, Entity item)
        {
            // Pairs an entity with the kind of change to apply to it.
            UpdateType = updateType;
            Item = item;
        }
    }
}
