using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using Catalog.Model;
using System.Collections.Generic;

/// <summary>
/// Exposed as "MetaTags". The output type is forced non-null, while the file is nullable.
/// </summary>
public class MetaTagsDtoType : ObjectType<MetaTagsDto>
{
	protected override void Configure(IObjectTypeDescriptor<MetaTagsDto> descriptor)
	{
		descriptor.Name("MetaTags")
			.Description("Represents metadata tags associated with a layer, including output format and optional file data.");

		// Set the MetadataOutputType field as an Enum type with non-nullable type configuration
		descriptor.Field(f => f.MetadataOutputType)
			.Type<NonNullType<EnumType<MetadataOutputType>>>()
			.Description("Specifies the format in which metadata should be output, such as FGDC or ISO.");

		// Set the File field as a List of bytes with an explicit description
		descriptor.Field(f => f.File)
			.Type<ListType<ByteType>>() // Defining the type as a list of bytes
			.Description("Optional file data represented as a list of bytes, typically containing metadata content.");
	}
}
