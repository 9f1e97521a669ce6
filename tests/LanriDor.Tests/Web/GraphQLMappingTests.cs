using AutoMapper;
using Catalog.Model;
using LanriDor.Web.Internal.GraphQLProvider;
using LanriDor.Web.Internal.GraphQLProvider.Helpers;
using Xunit;

namespace LanriDor.Tests.Web;

/// <summary>
/// The GraphQL admin API's layer read model, built by MapperServices through the server's mapping profile.
/// </summary>
public class GraphQLMappingTests
{
    // The profiles of the server's assembly, as GraphQLInitializer registers them (AddAutoMapper(typeof(MappingProfile))).
    private static MapperServices NewMapperServices() =>
        new MapperServices(new MapperConfiguration(c => c.AddMaps(typeof(MappingProfile).Assembly)).CreateMapper());

    /// <summary>
    /// The mapper is built from the same assembly profiles the server uses, so a profile change
    /// shows up here without a running server.
    /// </summary>
    [Fact]
    public void LayerMapsWithItsAliasBoundingBoxProjectionVersionAndAccesses()
    {
        var item = new SpatialItem
        {
            Id = 7, Name = "roads", Type = SpatialItemType.FeatureLine, LayerTags = "streets", ProjectVersionId = 3,
            Alias1 = new LayerAlias { Id = 11, Alias = "main-roads", IsGlobalAlias = true, Seq = 1 },
            SourceGeoInformation = new GeographicalInformation { BoundingBox = new Region(1, 4, 3, 2), ProjectionSource = new SpatialReference("LOCAL_CS[\"x\"]") },
            ItemUser = new CatalogUser { Id = 5, Username = "ann" },
            LayerAccessesContext = new List<LayerAccess>
            {
                new LayerAccess { Site = new CatalogSite { Id = 2 }, Access = new AccessType().SetAccess(AccessTypeEnum.View) },
                new LayerAccess { Group = new CatalogGroup { Id = 4 }, Access = new AccessType().SetAccess(AccessTypeEnum.Edit) }
            }
        };

        // Only Alias1 is set on the item, so Alias2 must map to null rather than to an empty
        // alias.
        var dto = NewMapperServices().MapSpatialItemToLayerDto(item);

        // CatalogID joins the name and the id with an underscore: "roads" and 7 give "roads_7".
        Assert.Equal("roads_7", dto.CatalogID);
        Assert.Equal("streets", dto.Tags);
        Assert.Equal(3, dto.ProjectVersionId);
        Assert.Equal("main-roads", dto.Alias1.Name);
        Assert.True(dto.Alias1.IsGlobalAlias);
        Assert.Null(dto.Alias2);
        // Region(1, 4, 3, 2) must come out with top-left X 1 and bottom-right Y 2, so the argument
        // order has to survive the mapping.
        Assert.Equal(1, dto.SourceGeoInformation.BoundingBox.TopLeftX);
        Assert.Equal(2, dto.SourceGeoInformation.BoundingBox.BottomRightY);
        Assert.Equal("LOCAL_CS[\"x\"]", dto.SourceGeoInformation.ProjectionSource.Wkt);
        Assert.Equal("ann", dto.Owner.Username);
        // View entries list under read access, Edit entries under write access; an empty list is null.
        Assert.Equal(new List<long> { 2 }, dto.ReadAccess.SiteReadEntities);
        Assert.Null(dto.ReadAccess.GroupReadEntities);
        Assert.Equal(new List<long> { 4 }, dto.WriteAccess.GroupWriteEntities);
        Assert.Null(dto.WriteAccess.SiteWriteEntities);
    }
}
