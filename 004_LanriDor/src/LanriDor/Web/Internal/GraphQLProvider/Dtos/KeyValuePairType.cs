/*
 * Publishes string-to-string KeyValuePair values as the GraphQL type KeyValuePair, with the fields
 * key and value.
 */
using System.Collections.Generic;
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class KeyValuePairType : ObjectType<KeyValuePair<string, string>>
{
    protected override void Configure(IObjectTypeDescriptor<KeyValuePair<string, string>> descriptor)
    {
        descriptor.Name("KeyValuePair")
            .Description("Represents a key-value pair.");

        // Both fields are declared non-null, so a null key or value at runtime produces a field
        // error instead of a null result.
        descriptor.Field(kvp => kvp.Key)
            .Name("key")
            .Type<NonNullType<StringType>>()
            .Description("The key of the pair.");

        descriptor.Field(kvp => kvp.Value)
            .Name("value")
            .Type<NonNullType<StringType>>()
            .Description("The value of the pair.");
    }
}
