/*
 * Defines the TEF login-mode enum and the input shape of one TEF configuration. Its fields mirror
 * SettingsTefDataDto, but Key is nullable.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// The member names match the none, force and token keys that SettingsTEFConfigurationsDto puts in
/// TefLoginModeOptions.
/// </summary>
public enum SettingsTefLoginMode
{
    none,
    force,
    token
}

public class SettingsTefDataInputDto
{
    public long? Key { get; set; }

    public required string Name { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// This is a plain string, so the SettingsTefLoginMode enum does not restrict its value.
    /// </summary>
    public string? LoginMode { get; set; }

    public string? Language { get; set; }

    public string? CustomLanguage { get; set; }

    public string? StartupScript { get; set; }

    public string? CssScript { get; set; }

    public string? LoginToken { get; set; }
}
