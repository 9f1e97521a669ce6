/*
 * Builds the selectable list of supported 3D Tiles versions for a site and marks the site's
 * default version as selected. The companion GraphQL type publishes the list and the selection
 * under fixed field names. ApplySettings fills the inherited List and SelectedItem; the GraphQL
 * type only reads them.
 */
using HotChocolate;
using HotChocolate.Types;
using LanriDor.Settings;
using LanriDor.Web.Internal.B3DMProvider;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting Default 3d tiles version data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsDefault3DTilesVersionDto : SettingsListItemBase
{
    public SettingsDefault3DTilesVersionDto(ServerSite serverSite) : base(serverSite)
    {
    }

    protected override void ApplySettings()
    {
        var defaultSelectedItem = B3DMWrapper.GetDefault3DTilesVersion(ServerSite);
        foreach (var supportedVersion in B3DMWrapper.Supported3DTilesVersions)
        {
            // Only the first entry gets the localized "latest" prefix, so the order of
            // Supported3DTilesVersions decides which version carries it. Later entries show just
            // the upper-cased code.
            var label = List.Count == 0 ?
                $"{Localization.L._("Settings_Latest3DTilesVersion")}{supportedVersion.ToUpper()}" :
                supportedVersion.ToUpper();

            // Keys keep their original case; only the labels are upper-cased.
            List.Add(supportedVersion, label);
        }

        // The default is lower-cased before the lookup, so it is selected only when its lower-case
        // form is in the supported list. Otherwise SelectedItem is left as it was.
        if (!string.IsNullOrEmpty(defaultSelectedItem) && 
            B3DMWrapper.Supported3DTilesVersions.Contains(defaultSelectedItem.ToLower()))
        {
            SelectedItem = defaultSelectedItem.ToLower();
        }
    }
}

public class SettingsDefault3DTilesVersionDtoType : ObjectType<SettingsDefault3DTilesVersionDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsDefault3DTilesVersionDto> descriptor)
    {
        descriptor
            .Name("ThreeDTilesVersions")
            .Description("Represents the versions of 3D tiles supported by the site.");
        
        // The list and each of its pairs are declared non-null in the schema.
        descriptor
            .Field(f => f.List)
            .Name("list")
            .Type<NonNullType<ListType<NonNullType<KeyValuePairType>>>>()
            .Description("A list of supported 3D tiles versions.");
        
        // The selection stays a nullable string, because no default may match.
        descriptor
            .Field(f => f.SelectedItem)
            .Name("selectedItem")
            .Description("The selected 3D tiles version for the site.")
            .Type<StringType>();
    }
}
