/*
 * Exposes the shared Metadata class as the GraphQL type Metadata, with described Enums and
 * Dictionaries fields. Their element types map through the GraphQL types registered for them.
 */
using HotChocolate.Types;
using IxvaTo.Common;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class MetadataType : ObjectType<Metadata>
{
    protected override void Configure(IObjectTypeDescriptor<Metadata> descriptor)
    {
        descriptor.Name("Metadata")
                  .Description("Represents metadata collections, including enums and dictionaries.");

        descriptor.Field(f => f.Enums)
                  .Description("A collection of metadata enumerations.");

        descriptor.Field(f => f.Dictionaries)
                  .Description("A collection of metadata dictionaries.");
    }
}
