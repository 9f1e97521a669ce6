/*
 * Wraps LayerAliasInputDto in the input type LayerAlias2Input for the second alias slot. The
 * structure matches the first slot, but the separate CLR type lets each slot carry its own schema
 * name.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

    public class LayerAlias2InputDtoType : InputObjectType<LayerAlias2>
    {
        protected override void Configure(IInputObjectTypeDescriptor<LayerAlias2> descriptor)
        {
            descriptor.Name("LayerAlias2Input")
                      .Description("Defines the input structure for the second layer alias.");

            descriptor.Field(f => f.LayerAliasInputDto)
                      .Type<LayerAliasInputDtoType>()
                      .Description("The input details for the second layer alias.");
        }
    }
