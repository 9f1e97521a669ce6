/*
 * Lists the localized languages for the settings screen and selects the language stored in the
 * shared settings, falling back to en-US when none is stored. The companion GraphQL type publishes
 * the list, the selection and the enabled flag.
 */
using HotChocolate.Language;
using HotChocolate.Types;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Abstracts;
using LanriDor.Web.Internal.GraphQLProvider.Schema.Queries;
using Microsoft.Extensions.Logging;

namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// represents the Setting Languages data transfer object that is used to 
/// transfer data between the server and the client
/// </summary>
public class SettingsLanguagesDto : SettingsListItemBase
{
	/// <summary>
	/// Passed to GetLocalizedLanguages when the list is built.
	/// </summary>
	private readonly ILogger<QuerySettings> _logger;
	public SettingsLanguagesDto(ServerSite serverSite, ILogger<QuerySettings> logger) : base(serverSite)
	{
		_logger = logger;

		Init();
	}
	
	private void Init()
	{

	}

	protected override void ApplySettings()
	{
		// Each key/value pair returned becomes one list entry, in the order the call returns them.
		var localizedLanguages = SharedFunctions.GetLocalizedLanguages(_logger);
		foreach (var localizedLanguage in localizedLanguages)
		{
			List.Add(localizedLanguage.Key, localizedLanguage.Value);
		}

		// A null or empty stored language selects "en-US", even if that code is not among the list
		// keys.
		if (string.IsNullOrEmpty(SFSSettings.Instance.Language))
		{
			SelectedItem = "en-US";
		}
		else
		{
			// The stored code is used as is, without checking it against the list.
			SelectedItem = SFSSettings.Instance.Language;
		}
	}
}

public class SettingsLanguagesDtoType : ObjectType<SettingsLanguagesDto>
{
    protected override void Configure(IObjectTypeDescriptor<SettingsLanguagesDto> descriptor)
    {
        descriptor
            .Name("SettingsLanguages")
            .Description("Represents the supported languages for the site.");

        descriptor
            .Field(f => f.List)
            .Description("A list of supported languages, with their respective codes.");

        descriptor
            .Field(f => f.SelectedItem)
            .Description("The currently selected language.");

        descriptor
            .Field(f => f.IsEnabled)
            .Description("Indicates whether language selection is enabled.");
    }
}
