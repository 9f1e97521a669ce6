/*
 * Exposes AwaitingSpatialItemDto as a GraphQL output object named "AwaitingSpatialItemDto",
 * describing a file waiting to be handled as a spatial item. It covers the file's name, path and
 * size, its data source, its access levels, its owner and scan, and its status. Configure only
 * names each field and adds a description.
 */
using Catalog.Model;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class AwaitingSpatialItemDtoType : ObjectType<AwaitingSpatialItemDto>
{
    protected override void Configure(IObjectTypeDescriptor<AwaitingSpatialItemDto> descriptor)
    {
        descriptor
            .Name("AwaitingSpatialItemDto")
            .Description("Awaiting Spatial items");

        // No .Type<> call appears in this type, so HotChocolate infers each field's GraphQL type,
        // nullability included, from the property's CLR type.
        descriptor
            .Field(f => f.Id)
            .Description("Unique identifier for the awaiting spatial item.");

        descriptor
            .Field(f => f.FileName)
            .Description("The name of the file associated with the spatial item.");

        descriptor
            .Field(f => f.FileDescription)
            .Description("Optional description of the file.");

        descriptor
            .Field(f => f.DiskPath)
            .Description("The full disk path where the file is located.");

        descriptor
            .Field(f => f.DataSourceTypeName)
            .Description("The type of the data source associated with the spatial item.");

        descriptor
            .Field(f => f.DataSourceName)
            .Description("The name of the data source associated with the spatial item.");

        descriptor
            .Field(f => f.FileSize)
            .Description("The size of the file in bytes, if available.");

        descriptor
            .Field(f => f.ViewAccess)
            .Description("Access level for viewing the spatial item.");

        descriptor
            .Field(f => f.EditAccess)
            .Description("Access level for editing the spatial item.");

        descriptor
            .Field(f => f.DefaultOwnerId)
            .Description("The ID of the default owner of the spatial item.");

        descriptor
            .Field(f => f.ScanId)
            .Description("The unique identifier for the scan associated with the spatial item.");

        // DefaultOwner exposes the whole owner object while DefaultOwnerId carries only its id, so
        // a client can read the id without selecting the nested object.
        descriptor
            .Field(f => f.DefaultOwner)
            .Description("The user owner object");

        // The numbered values are only description text for clients; the field's real values come
        // from the Status property's type, so this text has to be kept in step by hand if that
        // type changes.
        descriptor
            .Field(f => f.Status)
            .Description(
                "The current status of the spatial item. Possible values: " +
                "Exists (1): The item already exists, " +
                "Update (2): The item needs to be updated, " +
                "Deleted (3): The item has been deleted, " +
                "New (4): The item is newly added.");
    }
}
