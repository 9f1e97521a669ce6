using System;

namespace Catalog.Model
{
    /// <summary>
    /// Enumeration of user level permissions.
    /// </summary>
    [Serializable]
    public class UserPermission : Entity
    {
        #region Basic properties
        public virtual string Name
        { get; protected set; }

        public virtual string Description
        { get; protected set; }

        public UserPermission() { }

        /// <summary>
        /// Creates a new permission and sets it to the specified value.
        /// </summary>
        /// <param name="type">value to set the permission to</param>
        public UserPermission(UserPermissionType type)
        {
            ResetId((long)type);
            Name = type.ToString();
            // Id must already be set here because the description is looked up by it in the
            // catalog.
            Description = CatalogAPI.Instance.GetUserPermission(Id).Description;
        }

        /// <summary>
        /// Used to set the permission
        /// </summary>
        /// <param name="type">value to set the permission to</param>
        public void SetType(UserPermissionType type)
        {
            ResetId((long)type);
            Name = type.ToString();
            Description = CatalogAPI.Instance.GetUserPermission(Id).Description;
        }

        /// <summary>
        /// Returns the value of the permission
        /// </summary>
        /// <returns>PermissionType of value represented by this object</returns>
        public UserPermissionType GetPermissionType()
        {
            // A positive Id is taken as the enum value itself; only when Id is zero or below does
            // the type come from Name.
            if (Id <= 0)
            {
                return (UserPermissionType)Enum.Parse(typeof(UserPermissionType), Name);
            }
            else
            {
                return (UserPermissionType)Id;
            }
        }

        /// <summary>
        /// Returns a (shallow) copy of this UserPermission
        /// </summary>
        /// <returns>Shallow copy of the UserPermission</returns>
        public UserPermission Clone()
        {
            return (UserPermission)MemberwiseClone();
        }
        #endregion
    }

}
