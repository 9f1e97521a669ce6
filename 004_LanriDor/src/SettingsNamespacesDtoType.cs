using System.Collections.Generic;
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

/// <summary>
/// Represents the GraphQL type definition for the <see cref="SettingsNamespacesDto"/>.
/// Defines the schema for mapping namespace-related settings data in GraphQL.
/// </summary>
public class SettingsNamespacesDtoType : ObjectType<SettingsNamespacesDto>
{
    /// <summary>
    /// Configures the GraphQL schema for the <see cref="SettingsNamespacesDto"/>.
    /// Defines the structure, including namespace list and selection attributes.
    /// </summary>
    /// <param name="descriptor">The descriptor used to configure the object type.</param>
    protected override void Configure(IObjectTypeDescriptor<SettingsNamespacesDto> descriptor)
    {
        // List is a dictionary, so its GraphQL shape comes from how HotChocolate maps
        // dictionaries, not from a type declared here.
        descriptor.Name("SettingsNamespaces")
            .Description("Represents a collection of namespaces and their corresponding values configured for the server.");

        descriptor.Field(f => f.List)
            .Description("A dictionary where keys represent namespace names and values represent their respective configurations.");

        // SelectedItem is expected to be one of the keys in List.
        descriptor.Field(f => f.SelectedItem)
            .Description("The currently selected namespace.");

        descriptor.Field(f => f.IsEnabled)
            .Description("Indicates whether namespace selection is enabled.");
    }
}
