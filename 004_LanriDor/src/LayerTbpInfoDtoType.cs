/*
 * Exposes LayerTbpInfoDto as a GraphQL object type, pairing a layer's identifier with its TbpInfo
 * value using inferred field types.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class LayerTbpInfoDtoType : ObjectType<LayerTbpInfoDto>
{
	protected override void Configure(IObjectTypeDescriptor<LayerTbpInfoDto> descriptor)
	{
		descriptor.Field(l => l.LayerId)
				  .Description("The unique identifier of the layer.");

		descriptor.Field(l => l.TbpInfo)
				  .Description("The TBP information for the layer.");
	}
}
