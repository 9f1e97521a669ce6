namespace LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// This is the connection string DTO representation
/// </summary>
public class ConnectionStringDto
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

/// <summary>
/// Defines the GraphQL schema type for the ConnectionStringDto object.
/// </summary>
public class ConnectionStringDtoType : HotChocolate.Types.ObjectType<ConnectionStringDto>
{
    /// <summary>
    /// Connection details as returned to clients. Every member is a nullable string, including
    /// Port, so a non-numeric port passes through unchecked.
    /// </summary>
    protected override void Configure(HotChocolate.Types.IObjectTypeDescriptor<ConnectionStringDto> descriptor)
    {
        descriptor
            .Name("ConnectionString")
            .Description("Details of the connection string.");

        descriptor
            .Field(c => c.Server)
            .Description("The server name or IP address for the connection.");

        descriptor
            .Field(c => c.Database)
            .Description("The name of the database.");

        descriptor
            .Field(c => c.Port)
            .Description("The port number for the connection.");

        descriptor
            .Field(c => c.ServiceName)
            .Description("The service name for the connection.");

        descriptor
            .Field(c => c.Username)
            .Description("The username for the connection.");

        // The resolver replaces the property lookup, so whatever the DTO holds in Password, the
        // schema always returns null for it. Removing Resolve would expose the stored password.
        descriptor
            .Field(c => c.Password)
            .Description("The password for the connection. Always returned as null.")
            .Resolve(_ => (object?)null);
    }
}
