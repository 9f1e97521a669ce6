/*
 * Gives the PublishLevelType enum the GraphQL name "PublishLevelType" and adds a description to
 * each of its six configured values.
 */
using Catalog.Model;
using HotChocolate.Types;

public class PublishLevelTypeEnumType : EnumType<PublishLevelType>
{
	protected override void Configure(IEnumTypeDescriptor<PublishLevelType> descriptor)
	{
		descriptor
			.Name("PublishLevelType")
			.Description("Represents the publishing levels for layers.");

		// Each Value call binds one CLR enum member. The schema value name is derived from the
		// member name by HotChocolate's naming convention, such as Private becoming PRIVATE.
		descriptor.Value(PublishLevelType.None)
			.Description("No access level specified.");

		descriptor.Value(PublishLevelType.Private)
			.Description("Access limited to private users.");

		descriptor.Value(PublishLevelType.Group)
			.Description("Access granted to specific groups.");

		descriptor.Value(PublishLevelType.All)
			.Description("Access open to all users.");

		descriptor.Value(PublishLevelType.SelectedList)
			.Description("Access limited to a selected list.");

		descriptor.Value(PublishLevelType.Site)
			.Description("Access restricted to the site level.");
	}
}
