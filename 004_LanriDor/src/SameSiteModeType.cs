/*
 * Maps the SameSiteMode enum to the GraphQL enum "SameSiteMode" and describes its None, Lax and
 * Strict values.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class SameSiteModeType : EnumType<SameSiteMode>
{
	protected override void Configure(IEnumTypeDescriptor<SameSiteMode> descriptor)
	{
		descriptor.Name("SameSiteMode")
				  .Description("Defines the SameSite attribute for cookies to control cross-site request behavior.");

		// Only these three members are configured with descriptions.
		descriptor.Value(SameSiteMode.None)
				  .Description("No restrictions applied to cross-site requests.");

		descriptor.Value(SameSiteMode.Lax)
				  .Description("Cookies are included only for top-level navigations or same-site requests.");

		descriptor.Value(SameSiteMode.Strict)
				  .Description("Cookies are included exclusively for same-site requests.");
	}
}
