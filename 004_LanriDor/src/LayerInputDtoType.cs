/*
 * Describes the GraphQL input object "LayerInput" that clients send to create or update a layer,
 * mapping each schema field to a LayerInputDto property.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Most fields carry no explicit Type, so HotChocolate infers each GraphQL type and its nullability
/// from the CLR property type. The two publish-level fields are the only ones forced to a non-null
/// enum.
/// </summary>
public class LayerInputDtoType : InputObjectType<LayerInputDto>
{
	protected override void Configure(IInputObjectTypeDescriptor<LayerInputDto> descriptor)
	{
		// Define the name of the input type
		descriptor.Name("LayerInput")
				  .Description("Represents the input type for defining or updating layer data.");

		// Configuration for each field
		descriptor.Field(f => f.Id)
				  .Name("layerId")  // Renaming the 'Id' field to 'layerId'
				  .Description("The unique identifier of the layer.");

		// Fields keep their inferred camel-case names, such as "description", unless renamed as Id
		// is. The client-facing name and the property name differ only for layerId.
		descriptor.Field(f => f.Description)
				  .Description("A description of the layer, providing additional context or details.");

		descriptor.Field(f => f.Tags)
				  .Description("Tags associated with the layer, used for categorization or search.");

		descriptor.Field(f => f.Metadata)
				  .Description("Optional metadata in JSON format for the layer.");

		descriptor.Field(f => f.DataSourceId)
				  .Description("The ID of the data source linked to the layer.");

		descriptor.Field(f => f.CategoryId)
				  .Description("The category ID under which the layer is organized.");

		descriptor.Field(f => f.ProjectVersionId)
				  .Description("The version ID of the project associated with the layer.");

		descriptor.Field(f => f.SuggestedBlockSize)
				  .Description("The suggested block size for data retrieval operations on the layer.");

		descriptor.Field(f => f.MaximumRequestSize)
				  .Description("The maximum allowed request size for data retrieval operations.");

		descriptor.Field(f => f.NoCache)
				  .Description("Indicates whether caching is disabled for the layer.");

		descriptor.Field(f => f.MetaTags)
				  .Description("Meta tags that provide additional properties or attributes for the layer.");
		
		descriptor.Field(f => f.ReadAccess)
				  .Description("Configuration for read access permissions to the layer.");

		descriptor.Field(f => f.WriteAccess)
				  .Description("Configuration for write access permissions to the layer.");

		// Wrapping the enum in NonNullType makes the field required in the schema. Because no
		// default value is configured, a request that omits publishLevelReadType fails validation
		// before any resolver runs.
		descriptor.Field(f => f.PublishLevelReadType)
				  .Type<NonNullType<EnumType<Catalog.Model.PublishLevelType>>>()
				  .Description("The publishing level for read access to the layer.");

		// Uses the same non-null enum wrapper as the read level, so clients must supply both the
		// read and the write publish levels.
		descriptor.Field(f => f.PublishLevelWriteType)
				  .Type<NonNullType<EnumType<Catalog.Model.PublishLevelType>>>()
				  .Description("The publishing level for write access to the layer.");
		
		// The geo information fields use their inferred types. Whether a client may omit them
		// depends on the nullability of the property types.
		descriptor.Field(f => f.SourceGeoInformation)
				  .Description("Geographical information about the source of the layer data.");

		descriptor.Field(f => f.LatLonGeoInformation)
				  .Description("Geographical information about the layer's latitude and longitude.");
	}
}
