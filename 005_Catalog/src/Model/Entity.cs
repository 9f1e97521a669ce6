using System;

namespace Catalog.Model
{
    /// <summary>
    /// Base of every catalog entity: the database identity that NHibernate assigns.
    /// </summary>
    [Serializable]
    public abstract class Entity
    {
        /// <summary>
        /// Gets or sets the database identity; 0 until the entity is saved. Callers set it to
        /// refer to an existing row without loading it.
        /// </summary>
        public virtual long Id { get; set; }

        /// <summary>
        /// Sets the identity, for entities whose key is a fixed enum value.
        /// </summary>
        protected void ResetId(long id)
        {
            Id = id;
        }

        /// <summary>
        /// Returns true while the entity has not been saved (it has no identity yet).
        /// </summary>
        public virtual bool IsTransient()
        {
            return Id == 0;
        }

        /// <summary>
        /// Two saved entities are equal when they are of one type with one identity, so the same
        /// row loaded twice counts once; an unsaved entity equals only itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Entity;
            if (ReferenceEquals(this, other))
                return true;
            if (other == null || IsTransient() || other.IsTransient())
                return false;
            return Id == other.Id && GetType() == other.GetType();
        }

        public override int GetHashCode()
        {
            return IsTransient() ? base.GetHashCode() : HashCode.Combine(GetType(), Id);
        }
    }
}
