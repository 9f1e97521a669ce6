/*
 * Offers each value of the SameSiteMode enum as a choice with a localized label and selects the
 * mode held in the shared settings. The GraphQL type renames the object and makes the list
 * non-null.
 */
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using System;
using System.Collections.Generic;
using System.Linq;
using HotChocolate.Types;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class SettingsSameSiteCookiesDto : SettingsListItemBase
{
    public SettingsSameSiteCookiesDto(ServerSite serverSite) : base(serverSite)
    {
    }

    protected override void ApplySettings()
    {
        // Modes come in reverse of Enum.GetValues order, and each mode's name becomes its key.
        var sameSiteOptions = Enum.GetValues(typeof(SameSiteMode))
            .Cast<SameSiteMode>()
            .Reverse()
            .Select(mode => mode.ToString())
            .ToList();

        foreach (var option in sameSiteOptions)
        {
            // The label's resource key is built from the mode name, so a mode named X looks up
            // "SameSiteMode_X".
            var label = $"SameSiteMode_{option}";
            List.Add(option, Localization.L._(label));
        }

        // The selection uses the same ToString form as the keys, so it matches one list entry.
        SelectedItem = SFSSettings.Instance.SameSiteCookies.ToString();
        // This list is always reported as enabled.
        IsEnabled = true;
    }
}

public class SettingsSameSiteCookiesDtoType : ObjectType<SettingsSameSiteCookiesDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsSameSiteCookiesDto> descriptor)
    {
        descriptor
            .Name("SameSiteCookies")
            .Description("Represents the same-site cookie settings configured for the site.");

        descriptor
            .Field(f => f.List)
            .Name("list")
            .Description("A list of same-site cookie settings, each represented as a key-value pair.")
            .Type<NonNullType<ListType<NonNullType<KeyValuePairType>>>>();
    }
}
