/*
 * Defines LayerAliasesInput, which pairs a layer ID with up to two alias slots. Each slot is
 * wrapped in its own input type.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerAliasesInputDtoType : InputObjectType<LayerAliasesInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<LayerAliasesInputDto> descriptor)
    {
        descriptor.Name("LayerAliasesInput")
            .Description("Represents the input structure for handling multiple layer aliases.");

        // LayerId and both alias slots are nullable, so any of them can be left out of a request.
        descriptor.Field(f => f.LayerId)
            .Type<LongType>()
            .Description("The unique identifier of the associated layer.");

        descriptor.Field(f => f.LayerAlias1)
            .Type<LayerAlias1InputDtoType>()
            .Description("Details of the first layer alias.");

        descriptor.Field(f => f.LayerAlias2)
            .Type<LayerAlias2InputDtoType>()
            .Description("Details of the second layer alias.");

        // If the client omits confirmReassignAlias, the schema fills in false. The flag is
        // therefore off unless the client sends true.
        descriptor.Field(f => f.ConfirmReassignAlias)
            .Type<BooleanType>()
            .Description("Flag to confirm reassignment of an alias from another layer.")
            .DefaultValue(false);
    }
}
