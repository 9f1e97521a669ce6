/*
 * Kinds of custom field value; Unsupported is the default, 0.
 */
namespace Catalog.Model
{
    public enum CustomFieldType
    {
        Unsupported,
        Number,
        String,
        ValueList
    }
}
