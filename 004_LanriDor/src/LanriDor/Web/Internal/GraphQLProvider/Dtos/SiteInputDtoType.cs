/*
 * Maps SiteInputDto to the GraphQL input type "SiteInput" and attaches a schema description to
 * each member. The bool? and DateTime? members stay nullable in the schema, so clients may leave
 * them out. ResourceLimits is the only field with an explicit type, and that type makes it
 * non-null.
 */
using HotChocolate.Types;
using HotChocolate.Types.Descriptors;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;
public class SiteInputDtoType : InputObjectType<SiteInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<SiteInputDto> descriptor)
    {
        descriptor.Name("SiteInput").Description(
            $"Represents the input structure for defining or updating a site entity, including various attributes and settings.");

        descriptor.Field<string>(f => f.Name).Description("The unique name assigned to the site.");

        descriptor.Field<string>(f => f.Description).Description("A brief description providing details or context about the site.");

        // Nullable booleans (here and below) become nullable GraphQL Booleans, so these fields are
        // optional in the input.
        descriptor.Field<bool?>(f => f.IsDefault).Description("Specifies whether this site is designated as the default site in the system.");

        descriptor.Field<bool?>(f => f.IsActive).Description("Determines whether the site is currently active and operational.");

        descriptor.Field<DateTime?>(f => f.ExpirationDate).Description("The date when the site will expire, formatted as dd/MM/yyyy. This controls the validity of the site.");

        descriptor.Field<bool?>(f => f.IsTefPlusAllowed).Description("Indicates whether the TEF Plus feature is enabled and available for the site.");

        descriptor.Field<bool?>(f => f.IsPublicProjectAllowed).Description("Indicates whether the Public Project feature is enabled and available for the site.");

        // The explicit NonNullType overrides the inferred type, so a request without
        // resourceLimits fails validation; the global:: prefix resolves the type from the global
        // namespace.
        descriptor.Field<ResourceLimitsInputDto>(f => f.ResourceLimits).Type<NonNullType<global::ResourceLimitsInputDtoType>>()
            .Description("Defines the resource limits allocated for the site, such as session and storage restrictions.");
    }
}
