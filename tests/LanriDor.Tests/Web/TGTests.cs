using System.Text.Json;
using System.Xml.Linq;
using Catalog.Model;
using LanriDor.Settings;

namespace LanriDor.Tests.Web;

/// <summary>The tile engine's requests (TG, AsynchOperation) through the in-process server, over the engine's stand-in.</summary>
[Collection("Server core")]
public class TGTests
{
    /// <summary>
    /// The fusers status is open to a super admin and refused to a publisher.
    /// </summary>
    [Fact]
    public async Task ASuperAdminReadsTheFusersStatusAndAPublisherIsRefused()
    {
        await using var server = new GraphQLServer();
        await server.SignIn(GraphQLServer.Admin, GraphQLServer.Password);
        var response = await server.Get("/api/v1/fusersstatusdata");
        var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(200 == (int)response.StatusCode, answer.ToString());
        // The answer's "data" is an XML string; its AgentCount must equal the configured
        // MaxFusersPerTBP.
        Assert.Equal(SFSSettings.Instance.MaxFusersPerTBP.ToString(), XElement.Parse(answer.GetProperty("data").GetString()).Element("AgentCount").Value);

        GraphQLServer.AddUser("tgpublisher", UserPermissionType.Publisher);
        await server.SignIn("tgpublisher", GraphQLServer.Password);
        response = await server.Get("/api/v1/fusersstatusdata");
        // A refusal is a 400 whose JSON status is "failed".
        Assert.Equal((400, "failed"), ((int)response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString()));
    }
}
