using HotChocolate;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsDto
{
    /// <summary>
    /// Super users get the full global settings and site admins get a view whose global values are
    /// mostly null. Any other permission leaves SettingsGlobal null.
    /// </summary>
    public SettingsDto(IConfiguration configuration, HttpContext httpContext, Catalog.Model.UserPermissionType userPermission, 
        ILogger<QuerySettings> logger)
    {
        SettingsSite = new SettingsSiteDto(configuration, httpContext, logger);

        if (userPermission == Catalog.Model.UserPermissionType.SuperAdmin)
        {
            SettingsGlobal = new SettingsGlobalDto(configuration, httpContext, logger);
        }
        else if (userPermission == Catalog.Model.UserPermissionType.SiteAdmin)
        {
            // This constructor keeps no configuration, site or logger, so every global getter that
            // checks the site-admin flag returns null.
            SettingsGlobal = new SettingsGlobalDto(httpContext);
        }
    }

    /// <summary>
    /// Gets the configuration settings specific to the current site.
    /// </summary>
    public SettingsSiteDto SettingsSite { get; }

    /// <summary>
    /// Gets the global configuration settings, available only to <see cref="Catalog.Model.UserPermissionType.SuperAdmin"/> users.
    /// </summary>
    public SettingsGlobalDto? SettingsGlobal { get; }
}

public class SettingsDtoType : ObjectType<SettingsDto>
{
	protected override void Configure(IObjectTypeDescriptor<SettingsDto> descriptor)
	{
		descriptor
			.Name("Settings")
			.Description("Represents the configuration settings for the application, divided into site-specific and global settings.");

		descriptor
			.Field(f => f.SettingsSite)
			.Description("The configuration settings specific to the current site.");

		descriptor
			.Field(f => f.SettingsGlobal)
			.Description("The global configuration settings, available only to Super Admin users.");
	}
}
