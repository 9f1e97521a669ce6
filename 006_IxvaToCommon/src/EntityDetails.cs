/*
 * Serializable data holder for one entity in a tree, with its type, id and name, a link to a
 * parent entity, two check-state flags and display text.
 */
using System;
using System.Web;

namespace IxvaTo.Common
{
    [Serializable]
    public class EntityDetails
    {
        public EntityType TypeOfEntity { get; set; }

        public long EntityId { get; set; }

        public string EntityName { get; set; }

        public EntityDetails ParentEntity { get; set; }

        /// <summary>
        /// Reads only the immediate parent's name. It is null both when there is no parent and when
        /// the parent has no name.
        /// </summary>
        public string ParentEntityName
        {
            get
            {
                if (ParentEntity != null)
                {
                    return ParentEntity.EntityName;
                }
                return null;
            }
        }

        public bool IsChecked { get; set; }
        public bool IsPartialChecked { get; set; }

        public string Display { get; set; }
        public string Description { get; set; }
    }
}
