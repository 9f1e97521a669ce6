using Catalog;
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the input data for a data source connection entity.
/// </summary>
public class DataSourceConnctionInputDto
{
    /// <summary>
    /// Primary key
    /// </summary>
    public long? Id { get; set; }

    /// <summary>
    /// The disk path of the data source
    /// </summary>
    public string? DiskPath { get; set; }

    /// <summary>
    /// Gets or sets the type of the data source.
    /// </summary>
    public required CatalogDataSourceType DataSourceType { get; set; }

    /// <summary>
    /// Gets or sets the connection string for the data source.
    /// </summary>
    public ConnectionStringInputDto? ConnectionString { get; set; }
}

/// <summary>
/// Defines the GraphQL input type for a DataSourceConnctionInput object,
/// which represents the input data for a data source connection entity.
/// </summary>
/// <remarks>
/// This type is used to set up a GraphQL schema definition that maps the properties of DataSourceConnctionInputDto to GraphQL fields.
/// </remarks>
public class DataSourceConnctionInputDtoType : InputObjectType<DataSourceConnctionInputDto>
{
    /// <summary>
    /// Configures the input GraphQL object type for DataSourceConnctionInputDto.
    /// </summary>
    /// <param name="descriptor">
    /// The descriptor used to define the GraphQL schema properties for the DataSourceConnctionInputDto input type, including its fields and constraints.
    /// </param>
    protected override void Configure(
        IInputObjectTypeDescriptor<DataSourceConnctionInputDto> descriptor)
    {
        // Only DataSourceType and ConnectionString are configured here. Implicit binding still
        // adds Id and DiskPath to the input from the DTO's properties.
        descriptor
            .Name("DataSourceConnctionInput")
            .Description("Represents the input data for a data source entity.");

        // A required, non-nullable enum, so the input cannot omit it. ConnectionString may be
        // null.
        descriptor
            .Field(f => f.DataSourceType)
            .Description("The type of the data source.");

        // Unlike the returned ConnectionString type, this input carries the password as sent.
        descriptor
            .Field(f => f.ConnectionString)
            .Description("The connection string details for the data source.");
    }
}
