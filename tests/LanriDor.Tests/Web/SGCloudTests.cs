/*
 * Tests the cloud endpoints end to end. A random AES key and IV are set into the server's private
 * static settings by reflection, and each call sends them as an encrypted timestamp in a UserData
 * header. The test signs up a site and checks its layer access, signs in with the returned
 * password, reads the site's limits, and shows that a token a minute old is refused.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Catalog.Model;
using LanriDor.Tests.Core;
using LanriDor.Web.Internal.SGCloudProvider;
using LanriDor.Web.SGCustomMiddlewares;

namespace LanriDor.Tests.Web;

/// <summary>The cloud service's calls (cloud/...) through the in-process server, the test playing the cloud service.</summary>
[Collection("Server core")]
public class SGCloudTests
{
    /// <summary>
    /// A fresh 256-bit key and 128-bit IV are made per run and shared by the helper and the server,
    /// so both ends encrypt alike.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), IV = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>A call of the cloud service with its UserData token made at the given time.</summary>
    private static async Task<JsonElement> Call(GraphQLServer server, string url, DateTime time)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The time is written as UTC with a Z suffix, and the server checks this stamp against its
        // own clock.
        request.Headers.Add("UserData", AesCryptoServiceEncrypt.EncryptString("{\"time\": \"" + time.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}", Key, IV));
        var response = await server.Send(request);
        Assert.Equal(200, (int)response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task ASignUpMakesASiteWhoseUserSignsInAndAStaleTokenIsRefused()
    {
        await using var server = new GraphQLServer();
        // The server reads its CloudEncryptionKey and CloudEncryptionIV settings once, as it starts on its first request.
        await server.Get("/api/v1/Version");
        // This runs after the first request so that the startup read does not replace the injected
        // values.
        foreach (var (field, value) in new[] { ("_CLOUD_ENCRYPTION_KEY", Key), ("_CLOUD_ENCRYPTION_IV", IV) })
            typeof(SGServerInit).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        var tagged = CatalogAPI.Instance.GetLayer(ServerCoreTests.ImportPointLayer(11, 20.5).Layer.CatalogId);
        // The tag matches the sign-up's dataname, which is what grants the new site view access.
        tagged.LayerTags = "cloudtag";
        CatalogAPI.Instance.UpdateLayers(new List<SpatialItem> { tagged }, false);
        var signUp = await Call(server, "/cloud/SignUpUser?sitename=cloudsite&email=ada@example.com&expirationdt=2030-01-01 00:00:00:000000" +
            "&maxstorage=100&maxconcurrent=5&isuseractive=true&dataname=cloudtag", DateTime.UtcNow);
        Assert.True("Success" == signUp.GetProperty("Result").GetString(), signUp.ToString());
        // The new site may view the layers tagged with the data name.
        Assert.Contains(await CatalogAPI.Instance.GetLayerAccessesAsync(new List<long> { tagged.Id }, CatalogAPI.Instance.GetSite("cloudsite").Id),
            x => x.Access.GetAccess() == AccessTypeEnum.View);
        // The password comes back encrypted with the same key and IV, and it signs in at the
        // site's own route.
        var password = AesCryptoServiceEncrypt.DecryptString(signUp.GetProperty("EncryptedPassword").GetString(), Key, IV);
        var signIn = await server.Send(new HttpRequestMessage(HttpMethod.Post, "/cloudsite/ConnectSG") { Content = new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = "ada@example.com", ["password"] = password }) });
        Assert.True(200 == (int)signIn.StatusCode, await signIn.Content.ReadAsStringAsync());

        var site = await Call(server, "/cloud/GetSiteByName?sitename=cloudsite", DateTime.UtcNow);
        // A maxstorage of 100 comes back as 100 × 1024 × 1024 = 104,857,600 bytes.
        Assert.Equal((5, 100L * 1024 * 1024), (site.GetProperty("MaxConcurrent").GetInt32(), site.GetProperty("MaxStorageByte").GetInt64()));
        // Even when refused, the reply keeps status 200, because Call asserts it.
        var stale = await Call(server, "/cloud/GetSiteByName?sitename=cloudsite", DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal(("Fail", "Cannot validate UserData: time"), (stale.GetProperty("Result").GetString(), stale.GetProperty("Message").GetString()));
    }
}
