/*
 * Exposes the shared MetadataItem class as the GraphQL type MetadataItem, describing its name,
 * number, key, value and children.
 */
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MetadataItemType : ObjectType<MetadataItem>
{
    protected override void Configure(IObjectTypeDescriptor<MetadataItem> descriptor)
    {
        descriptor.Name("MetadataItem")
                  .Description("Represents a single metadata item, including its key, value, and potential nested children.");

        descriptor.Field(f => f.Name)
                  .Description("The name of the metadata item.");

        descriptor.Field(f => f.Number)
                  .Description("The numeric value associated with the metadata item.");

        descriptor.Field(f => f.Key)
                  .Description("The unique key of the metadata item.");

        descriptor.Field(f => f.Value)
                  .Description("The value associated with the metadata item, if applicable.");

        // Children nests items beneath items. A GraphQL query must name each level explicitly, so
        // a client receives only as many nested levels as its selection set spells out.
        descriptor.Field(f => f.Children)
                  .Description("Nested child metadata items associated with this metadata item.");
    }
}
