/*
 * Wraps LayerAliasInputDto in the input type LayerAlias1Input. This gives the first alias slot its
 * own schema name while reusing LayerAliasInputDtoType for the nested fields.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
    public class LayerAlias1InputDtoType : InputObjectType<LayerAlias1>
    {
        protected override void Configure(IInputObjectTypeDescriptor<LayerAlias1> descriptor)
        {
            descriptor.Name("LayerAlias1Input")
                      .Description("Defines the input structure for the first layer alias.");

            descriptor.Field(f => f.LayerAliasInputDto)
                      .Type<LayerAliasInputDtoType>()
                      .Description("The input details for the first layer alias.");
        }
    }
