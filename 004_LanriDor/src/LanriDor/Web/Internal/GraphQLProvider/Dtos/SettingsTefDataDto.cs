namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
///     Represents a Data Transfer Object (DTO) for storing settings of a TEF (TerraExplorer Fusion) configuration.
/// </summary>
/// <remarks>
///     This class encapsulates properties such as the unique key, custom scripts, and other TEF configuration details.
/// </remarks>
public class SettingsTefDataDto
{
    /// <summary>
    ///     Gets or sets the unique identifier for the TEF data object.
    /// </summary>
    public long Key { get; set; }

    /// <summary>
    ///     Gets or sets the startup script associated with the TEF data.
    /// </summary>
    /// <remarks>
    ///     The startup script is typically used for initializing certain configurations or executing specific tasks when the
    ///     TEF data environment is started.
    /// </remarks>
    public string? StartupScript { get; set; }

    /// <summary>
    ///     Gets or sets the name of the TEF configuration.
    /// </summary>
    /// <value>
    ///     A string representing the name of the configuration, which can be used to identify or display the configuration
    ///     settings.
    /// </value>
    public required string Name { get; set; }

    /// <summary>
    ///     Indicates whether this configuration is the default TEF configuration.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    ///     Gets or sets the login mode for TEF data processing.
    /// </summary>
    public string? LoginMode { get; set; }

    /// <summary>
    ///     Gets or sets the custom language setting used in the TEF data configuration.
    /// </summary>
    public string? CustomLanguage { get; set; }

    /// <summary>
    ///     Gets or sets the language configuration for the TEF data settings.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    ///     Gets or sets the CSS script associated with the TEF data settings.
    ///     This script defines the custom styling options that can be applied
    ///     dynamically to the TEF data visualization or interface.
    /// </summary>
    public string? CssScript { get; set; }

    /// <summary>
    ///     Gets or sets the login token associated with the TEF configuration.
    /// </summary>
    /// <remarks>
    ///     The login token is used as part of the TEF data authentication process.
    ///     It enables secure access to specific TEF configurations.
    /// </remarks>
    public string? LoginToken { get; set; }
}

/// <summary>
/// Property names are lowercase so they match the JSON keys under the serializer's default
/// case-sensitive matching.
/// </summary>
public class JsonObject
{
    public string? startupScript { get; set; }
    public string? loginMode { get; set; }
    public string? token { get; set; }
    public string? customLang { get; set; }
    public string? lang { get; set; }
    public string? cssScript { get; set; }
}
