/*
 * Exposes every ReportsDataDto property as a field of the GraphQL type ReportsData. Each field
 * gets a description, but no explicit type is set. GraphQL types are therefore inferred from the
 * C# property types. A maintainer adding a property to ReportsDataDto needs a matching Field call
 * here to describe it.
 */
using HotChocolate.Types;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos
{
    public class ReportsDataDtoType : ObjectType<ReportsDataDto>
    {
        protected override void Configure(IObjectTypeDescriptor<ReportsDataDto> descriptor)
        {
            descriptor.Name("ReportsData");
            descriptor.Description("Represents a single report data entry.");

            // Inference makes non-nullable value properties such as LayerId non-null Long fields.
            // Nullable reference and nullable value properties become nullable fields.
            descriptor.Field(t => t.LayerId).Description("The ID of the layer.");
            descriptor.Field(t => t.LayerName).Description("The name of the layer.");
            // LayerType is a nullable SpatialItemType, so HotChocolate exposes it through an enum
            // type built from that enum. It may be null.
            descriptor.Field(t => t.LayerType).Description("The type of the layer.");
            // Date is a non-nullable DateTime, so it is always present and uses the DateTime
            // scalar.
            descriptor.Field(t => t.Date).Description("The date of the current report record.");
            // ServiceType is inferred as a nullable enum from SGServiceType.
            descriptor.Field(t => t.ServiceType).Description("The performed service type.");
            // Size is a long and maps to a non-null Long. No unit is given in this code.
            descriptor.Field(t => t.Size).Description("The data size.");
            descriptor.Field(t => t.ServerName).Description("The name of the server.");
            descriptor.Field(t => t.ServerIP).Description("The IP address of the server.");
            descriptor.Field(t => t.DataSiteId).Description("The ID of the data site.");
            descriptor.Field(t => t.DataSiteName).Description("The name of the data site.");
            descriptor.Field(t => t.UserSiteId).Description("The ID of the user site.");
            descriptor.Field(t => t.UserSiteName).Description("The name of the user site.");
            descriptor.Field(t => t.GroupId).Description("The ID of the group.");
            descriptor.Field(t => t.GroupName).Description("The name of the group.");
            descriptor.Field(t => t.UserId).Description("The id of the user.");
            descriptor.Field(t => t.UserName).Description("The name of the user.");
            descriptor.Field(t => t.UserIP).Description("The IP address of the user.");
            descriptor.Field(t => t.SessionId).Description("The session ID.");
            // IsPublicProject is always present. PublicProjectId is a nullable long, so it can be
            // null.
            descriptor.Field(t => t.IsPublicProject).Description("Whether the data was consumed under Public Project.");
            descriptor.Field(t => t.PublicProjectId).Description("The ID of the Public Project layer.");
            descriptor.Field(t => t.PublicProjectName).Description("The name of the Public Project layer.");
        }
    }
}
