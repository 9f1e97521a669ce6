/*
 * Maps DataSourceInputDto to the GraphQL input type "DataSourceInput". It carries a data source's
 * name, location, defaults, access settings, scan options, type and connection details. Most field
 * types are inferred from the CLR properties, but the two id fields are set to Long explicitly.
 */
using Catalog;
using Catalog.Model;
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class DataSourceInputDtoType : InputObjectType<DataSourceInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<DataSourceInputDto> descriptor)
    {
        descriptor
            .Name("DataSourceInput")
            .Description("Represents the input data for a data source entity.");

        descriptor
            .Field(f => f.Name)
            .Description("The name of the data source.");

        descriptor
            .Field(f => f.Description)
            .Description("The description of the data source.");

        descriptor
            .Field(f => f.DiskPath)
            .Description("The disk path of the data source.");

        // LongType without NonNullType is nullable in GraphQL, so clients may omit
        // DefaultCategoryId, and any value they send travels as a 64-bit Long.
        descriptor
            .Field(f => f.DefaultCategoryId)
            .Type<LongType>()
            .Description("The default category of the data source.");

        descriptor
            .Field(f => f.PublishLevelReadType)
            .Description("The read access level of the data source.");

        descriptor
            .Field(f => f.PublishLevelWriteType)
            .Description("The write access level of the data source.");

        // DefaultOwnerId is set to a nullable Long in the same way as DefaultCategoryId.
        descriptor
            .Field(f => f.DefaultOwnerId)
            .Type<LongType>()
            .Description("The default owner user id of the data source.");

        descriptor
            .Field(f => f.IsAutoScan)
            .Description("Indicates whether the data source is set to auto-scan.");

        // The schema does not tie AutoScanPeriod to IsAutoScan, so either field can be sent
        // without the other.
        descriptor
            .Field(f => f.AutoScanPeriod)
            .Description("The auto-scan period of the data source.");

        // Per the descriptions, ReadAccess pairs with PublishLevelReadType and WriteAccess with
        // PublishLevelWriteType, and they apply when that level is SelectedList; the schema
        // accepts them whatever the level is.
        descriptor
            .Field(f => f.ReadAccess)
            .Description("The selected list of entities for read access when the access level is set to SelectedList.");

        descriptor
            .Field(f => f.WriteAccess)
            .Description("The selected list of entities for write access when the access level is set to SelectedList.");

        // DoScan asks for a scan as part of this request, which is separate from IsAutoScan and
        // its recurring schedule.
        descriptor
            .Field(f => f.DoScan)
            .Description("Indicates whether to perform a scan operation on the data source.");

        descriptor
            .Field(f => f.DataSourceType)
            .Description("The type of the data source.");

        // ConnectionString nests a connection-details input object, whose shape comes from the
        // input type registered for ConnectionStringInputDto.
        descriptor
            .Field(f => f.ConnectionString)
            .Description("The connection string details for the data source.");
    }
}
