/*
 * Keeps a credential row in step with a UserCredentialType: the constructors and SetType pass the
 * enum's integer to ResetId and store its name in Name, and GetCredentialType parses Name back.
 * The parameterless constructor uses Forms.
 */
using System;

namespace Catalog.Model
{
    /// <summary>
    /// Types of Forms authentication.
    /// </summary>
    [Serializable]
    public class UserCredential : Entity
    {
        #region Basic properties
        public virtual string Name
        { get; protected set; }

        public virtual string Description
        { get; protected set; }

        public UserCredential() : this(UserCredentialType.Forms) { }

        public UserCredential(UserCredentialType credType)
        {
            ResetId((int)credType);
            Name = credType.ToString();
            Description = Name;
        }

        /// <summary>
        /// Description keeps the name given at construction; only Id and Name change here.
        /// </summary>
        public void SetType(UserCredentialType type)
        {
            ResetId((int)type);
            Name = type.ToString();
        }

        public UserCredentialType GetCredentialType()
        {
            // Enum.Parse throws if Name is null or not a member name.
            return (UserCredentialType)Enum.Parse(typeof(UserCredentialType), Name);
        }
        #endregion

    }

}
