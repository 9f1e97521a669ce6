/*
 * Maps SiteDto to the GraphQL object type Site and sets each field's GraphQL type explicitly.
 * Required DTO members become non-null. The nullable flags IsTefPlusAllowed and
 * IsPublicProjectAllowed use plain BooleanType, so they can be null. TotalFileSize is renamed in
 * the schema.
 */
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Types;

public class SiteDtoType : ObjectType<SiteDto>
{
    protected override void Configure(IObjectTypeDescriptor<SiteDto> descriptor)
    {
        descriptor.Name("Site")
            .Description("Represents the details of a site.");

        // Id is a long, so it always has a value; an unset Id is sent as 0.
        descriptor.Field(f => f.Id)
            .Type<NonNullType<LongType>>()
            .Description("The unique identifier of the site.");

        descriptor.Field(f => f.Name)
            .Type<NonNullType<StringType>>()
            .Description("The name of the site.");

        descriptor.Field(f => f.Description)
            .Type<NonNullType<StringType>>()
            .Description("A description of the site.");

        descriptor.Field(f => f.IsDefault)
            .Type<NonNullType<BooleanType>>()
            .Description("Indicates whether the site is the default site.");

        descriptor.Field(f => f.IsActive)
            .Type<NonNullType<BooleanType>>()
            .Description("Indicates whether the site is active.");

        descriptor.Field(f => f.ExpirationDate)
            .Type<NonNullType<DateTimeType>>()
            .Description("The expiration date of the site.");

        // Plain BooleanType matches the bool? property, so an unset flag reaches the client as
        // null.
        descriptor.Field(f => f.IsTefPlusAllowed)
            .Type<BooleanType>()
            .Description("Indicates whether TEF Plus is allowed for the site.");

        descriptor.Field(f => f.IsPublicProjectAllowed)
            .Type<BooleanType>()
            .Description("Indicates whether Public Project is allowed for the site.");

        descriptor.Field(f => f.PublicUrl)
            .Type<NonNullType<StringType>>()
            .Description("The public URL of the site.");

        descriptor.Field(f => f.ResourceLimits)
            .Type<NonNullType<ResourceLimitsDtoType>>()
            .Description("Resource limits defined for the site.");

        // Clients must query storageUsed, not totalFileSize. The type is nullable LongType,
        // although the long property always holds a number.
        descriptor.Field(f => f.TotalFileSize)
            .Name("storageUsed")
            .Type<LongType>()
            .Description("The total file size used by the site.");

        // DateCreated is not required on SiteDto. When it is not set, this non-null field returns
        // default(DateTime), which is DateTime.MinValue.
        descriptor.Field(f => f.DateCreated)
            .Type<NonNullType<DateTimeType>>()
            .Description("The date when the site was created.");
    }
}
