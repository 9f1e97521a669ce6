/*
 * Base for a settings list item: the constructor stores the ServerSite and then calls the
 * subclass's ApplySettings, so List, SelectedItem and IsEnabled can be filled during construction.
 */
using LanriDor.Settings;

namespace LanriDor.Web.Internal.GraphQLProvider.Abstracts;
public abstract class SettingsListItemBase
{
    protected readonly ServerSite ServerSite;
    protected abstract void ApplySettings();

    public Dictionary<string, string> List { get; } = new();

    public string? SelectedItem { get; set; }
    public bool? IsEnabled { get; set; } = true;

    protected SettingsListItemBase(ServerSite serverSite)
    {
        ServerSite = serverSite;
        // C# runs this before the derived constructor body, so an override sees ServerSite and
        // derived field initializers but not values that body assigns.
        ApplySettings();
    }
}
