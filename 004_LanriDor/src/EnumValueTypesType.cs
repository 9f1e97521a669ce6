/*
 * Exposes the ValueTypes enum as the GraphQL enum "ValueTypes", adding descriptions for the four
 * kinds a setting value can take.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class EnumValueTypesType : EnumType<ValueTypes>
{
    protected override void Configure(IEnumTypeDescriptor<ValueTypes> descriptor)
    {
        descriptor
            .Name("ValueTypes")
            .Description("Represents the type of the value associated with a setting.");

        descriptor
            .Value(ValueTypes.Boolean)
            .Description("Indicates a Boolean (true/false) value type.");

        descriptor
            .Value(ValueTypes.Double)
            .Description("Indicates a numeric value type with decimal precision.");

        descriptor
            .Value(ValueTypes.String)
            .Description("Indicates a string value type.");

        // DictionaryStringBool is the only non-scalar kind here; HotChocolate's default naming
        // shows it to clients as DICTIONARY_STRING_BOOL.
        descriptor
            .Value(ValueTypes.DictionaryStringBool)
            .Description("Indicates a dictionary value type with string keys and Boolean values.");
    }
}
