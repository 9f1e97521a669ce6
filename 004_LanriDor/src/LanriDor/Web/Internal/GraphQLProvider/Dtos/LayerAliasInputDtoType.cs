/*
 * Defines the input type LayerAliasInput for one alias. It sets each field's scalar type and
 * whether the field is required explicitly, instead of leaving both to inference.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

    public class LayerAliasInputDtoType : InputObjectType<LayerAliasInputDto>
    {
        protected override void Configure(IInputObjectTypeDescriptor<LayerAliasInputDto> descriptor)
        {
            descriptor.Name("LayerAliasInput")
                      .Description("Represents the input structure for a layer alias.");

            // Id and Seq use the nullable LongType, so a client may omit them or send null.
            descriptor.Field(f => f.Id)
                      .Type<LongType>()
                      .Description("The unique identifier of the layer alias.");

            descriptor.Field(f => f.Name)
                      .Type<NonNullType<StringType>>()
                      .Description("The name assigned to the layer alias.");

            descriptor.Field(f => f.Seq)
                      .Type<LongType>()
                      .Description("The sequence number associated with the layer alias.");

            // Name, IsGlobalAlias and IsDeleted are non-null with no defaults. A request that
            // lacks any of them therefore fails validation before any resolver runs.
            descriptor.Field(f => f.IsGlobalAlias)
                      .Type<NonNullType<BooleanType>>()
                      .Description("Specifies whether the alias applies globally.");

            descriptor.Field(f => f.IsDeleted)
                      .Type<NonNullType<BooleanType>>()
                      .Description("Indicates if the alias is marked as deleted.");
        }
    }
