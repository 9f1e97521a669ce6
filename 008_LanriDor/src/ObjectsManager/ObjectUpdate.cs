/*
 * Pairs the value held before a refresh with the value that replaced it, for the updated
 * notification.
 */
namespace LanriDor.ObjectsManager
{
    public class ObjectUpdate<T>
    {
        #region Properties
        public T OldObject { get; set; }
        public T NewObject { get; set; }
        #endregion

        #region Constructors
        public ObjectUpdate(T oldObject, T newObject)
        {
            OldObject = oldObject;
            NewObject = newObject;
        }
        #endregion
    }
}
