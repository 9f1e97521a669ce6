using System.Reflection;
using HotChocolate.Execution;
using LanriDor.Web.Internal.GraphQLProvider;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LanriDor.Tests.Web;

/// <summary>
/// The GraphQL admin API's schema, built from the services GraphQLInitializer registers for the server.
/// </summary>
public class GraphQLSchemaTests
{
    [Fact]
    public async Task SchemaBuildsWithTheQueryAndMutationRootFields()
    {
        var builder = WebApplication.CreateBuilder();
        // Initialize is a non-public static method, so it is reached by reflection; it registers
        // the GraphQL services on the builder without starting a server.
        typeof(GraphQLInitializer).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { builder });
        await using var app = builder.Build();

        // Getting the executor is what builds the schema, so a broken type registration fails
        // here.
        var executor = await app.Services.GetRequiredService<IRequestExecutorProvider>().GetExecutorAsync();

        var queries = executor.Schema.QueryType.Fields.Select(f => f.Name).ToList();
        // The schema's mutation type is nullable, and this test requires it to exist.
        var mutations = executor.Schema.MutationType!.Fields.Select(f => f.Name).ToList();
        Assert.Contains("Sites", queries);
        Assert.Contains("Users", queries);
        Assert.Contains("Layers", queries);
        Assert.Contains("Settings", queries);
        Assert.Contains("CreateSite", mutations);
        Assert.Contains("UpdateLayers", mutations);
    }
}
