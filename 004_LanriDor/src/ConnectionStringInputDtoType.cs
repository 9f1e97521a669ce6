/*
 * Maps ConnectionStringInputDto to the GraphQL input "ConnectionStringInput". Database connection
 * details are sent as separate fields (server, database, port, service name and credentials)
 * rather than as one connection string.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class ConnectionStringInputDtoType : InputObjectType<ConnectionStringInputDto>
{
    protected override void Configure(IInputObjectTypeDescriptor<ConnectionStringInputDto> descriptor)
    {
        descriptor
            .Name("ConnectionStringInput");
        descriptor
            .Description("Input type for connection string details");

        descriptor
            .Field(t => t.Server)
            .Description("The server address of the database");

        descriptor
            .Field(t => t.Database)
            .Description("The name of the database");

        // Both Port and ServiceName are offered here; this type does not decide which of them a
        // given database needs.
        descriptor
            .Field(t => t.Port)
            .Description("The port number to connect to the database");

        descriptor
            .Field(t => t.ServiceName)
            .Description("The service name of the database");

        descriptor
            .Field(t => t.Username)
            .Description("The username for database authentication");

        descriptor
            .Field(t => t.Password)
            .Description("The password for database authentication");
    }
}
