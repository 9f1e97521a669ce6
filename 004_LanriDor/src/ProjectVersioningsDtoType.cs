/*
 * Describes one saved project version, with its item, optional file repository, contained layer
 * IDs and creation time. It is published as the GraphQL object "ProjectVersionings" with all field
 * types inferred from the properties.
 */
using System;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using System.Collections.Generic;

public class ProjectVersioningsDto
{
	/// <summary>
	/// Id, SpatialItemId and CreatedAt are required value types, so object initializers must set
	/// them and their inferred GraphQL fields cannot be null.
	/// </summary>
	public required long Id { get; set; }
	public required long SpatialItemId { get; set; }
	/// <summary>
	/// The nullable markers on FileRepository, FlyContainedLayers and CreatedAtOffset let a version
	/// exist without a repository, a layer list or an offset string.
	/// </summary>
	public FileRepositoryDto? FileRepository { get; set; }
	public List<long>? FlyContainedLayers { get; set; }
	public required DateTime CreatedAt { get; set; }
	/// <summary>
	/// Stored as a separate string next to the DateTime, so the offset is not part of CreatedAt
	/// itself.
	/// </summary>
	public string? CreatedAtOffset { get; set; }
}

public class ProjectVersioningsDtoType : ObjectType<ProjectVersioningsDto>
{
	protected override void Configure(IObjectTypeDescriptor<ProjectVersioningsDto> descriptor)
	{
		descriptor.Name("ProjectVersionings")
				  .Description("Contains details about a specific version of a project.");

		descriptor.Field(f => f.Id)
				  .Description("The unique identifier for the project version.");

		descriptor.Field(f => f.SpatialItemId)
				  .Description("The identifier of the spatial item associated with this project version.");

		descriptor.Field(f => f.FileRepository)
				  .Description("The file repository linked to this project version.");

		descriptor.Field(f => f.FlyContainedLayers)
				  .Description("A list of layer IDs contained within this project version.");

		descriptor.Field(f => f.CreatedAt)
				  .Description("The timestamp when this project version was created.");

		descriptor.Field(f => f.CreatedAtOffset)
				  .Description("The creation timestamp of this project version, including the time zone offset.");
	}
}
