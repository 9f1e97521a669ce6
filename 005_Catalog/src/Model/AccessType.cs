using System;

namespace Catalog.Model
{
     [Serializable]
    public class AccessType : Entity
    {
        public string Name
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the level of access.
        /// </summary>
        /// <param name="levelType"> Will edit the access level</param>
        /// <returns> This instance, with its level type set via the Name property</returns>
        public AccessType SetAccess(AccessTypeEnum levelType)
        {
            // The Id is forced to the enum's numeric value, so access rows share their key with
            // AccessTypeEnum.
            ResetId((long)levelType);
            Name = levelType.ToString();
            return this;
        }

       /// <summary>
       /// Gets the level of access
       /// parses the name of the access and returns the access level corresponding to the name.
       /// If the name is not set, the access is set to View first.
       /// </summary>
       /// <returns>the access level</returns>
        public AccessTypeEnum GetAccess()
        {
            if (Name == null) SetAccess(AccessTypeEnum.View);
            // An unset Name is first filled with View, changing the instance; a Name that is no
            // enum member throws ArgumentException.
            return (AccessTypeEnum)Enum.Parse(typeof(AccessTypeEnum), Name);
        }

        public AccessType Clone()
        {
            // A shallow copy, so reference-typed members are shared with the original.
            return (AccessType)this.MemberwiseClone();
        }
    }
}
