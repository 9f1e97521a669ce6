namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// This is the connection string input DTO representation
/// </summary>
public class ConnectionStringInputDto
{
    /// <summary>
    /// The server name or IP address of the database.
    /// </summary>
    public string? Server { get; set; }

    /// <summary>
    /// The name of the database.
    /// </summary>
    public string? Database { get; set; }

    /// <summary>
    /// The port number for database connection.
    /// </summary>
    public string? Port { get; set; }

    /// <summary>
    /// The service name for database connection.
    /// </summary>
    public string? ServiceName { get; set; }

    /// <summary>
    /// The username for database authentication.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// The password for database authentication.
    /// </summary>
    public string? Password { get; set; }
}
