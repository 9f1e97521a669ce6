/*
 * Registers AutoMapper maps that turn GraphQL data-source input DTOs into CatalogDataSource
 * records. The general input map fills descriptive and scan settings but ignores every connection
 * field, while the connection input map fills only the path and connection fields, so each map
 * leaves the other's fields alone when mapping onto an existing record. A third map copies the
 * general input into the connection DTO by matching property names.
 */
namespace LanriDor.Web.Internal.GraphQLProvider.Helpers
{
    using AutoMapper;

    using Catalog.Model;

    using LanriDor.Web.Internal.GraphQLProvider.Dtos;

    public partial class MappingProfile : Profile
    {
        /// <summary>
        /// Read and write levels start at None because they are required on the record.
        /// </summary>
        private void MapDataSourceInputDtoToCatalogDataSource()
        {
            // Ignored members keep the destination's current values when mapping onto an existing
            // record, or their defaults on a new one; Site is ignored so mapping input never
            // replaces an assigned site. IsAutoScan and DiskPath need explicit MapFrom because
            // their names differ from AutoScan and ConnPath.
            this.CreateMap<DataSourceInputDto, CatalogDataSource>()
                .ForMember(dest => dest.Name, opt => opt.MapFrom(src => src.Name))
                .ForMember(dest => dest.Description, opt => opt.MapFrom(src => src.Description))
                .ForMember(dest => dest.AutoScan, opt => opt.MapFrom(src => src.IsAutoScan))
                .ForMember(dest => dest.AutoScanPeriod, opt => opt.MapFrom(src => src.AutoScanPeriod))
                .ForMember(dest => dest.ConnPath, opt => opt.MapFrom(src => src.DiskPath))
                .ForMember(dest => dest.ConnDatabase, opt => opt.Ignore())
                .ForMember(dest => dest.ConnPassword, opt => opt.Ignore())
                .ForMember(dest => dest.ConnPort, opt => opt.Ignore())
                .ForMember(dest => dest.ConnServer, opt => opt.Ignore())
                .ForMember(dest => dest.ConnServiceName, opt => opt.Ignore())
                .ForMember(dest => dest.ConnUsername, opt => opt.Ignore())
                // Provide defaults for required properties:
                .ForMember(dest => dest.LastReadLevel, opt => opt.MapFrom(_ => new PublishLevel().SetType(PublishLevelType.None)))
                .ForMember(dest => dest.LastWriteLevel, opt => opt.MapFrom(_ => new PublishLevel().SetType(PublishLevelType.None)))
                .ForMember(dest => dest.Site, opt => opt.Ignore()); // if no site is assigned
        }

            /// <summary>
            /// Flattens the nested ConnectionString into the record's Conn* columns; name,
            /// description and scan settings are not mapped explicitly here.
            /// </summary>
            private void MapDataSourceConnectionInputDtoToCatalogDataSource()
            {
                this.CreateMap<DataSourceConnctionInputDto, CatalogDataSource>()
                    .ForMember(dest => dest.ConnPath, opt => opt.MapFrom(src => src.DiskPath))
                    .ForMember(dest => dest.ConnDatabase, opt => opt.MapFrom(src => src.ConnectionString.Database))
                    .ForMember(dest => dest.ConnPassword, opt => opt.MapFrom(src => src.ConnectionString.Password))
                    .ForMember(dest => dest.ConnPort, opt => opt.MapFrom(src => src.ConnectionString.Port))
                    .ForMember(dest => dest.ConnServer, opt => opt.MapFrom(src => src.ConnectionString.Server))
                    .ForMember(dest => dest.ConnServiceName, opt => opt.MapFrom(src => src.ConnectionString.ServiceName))
                    .ForMember(dest => dest.ConnUsername, opt => opt.MapFrom(src => src.ConnectionString.Username))
                    .ForMember(dest => dest.Site, opt => opt.Ignore()); // if no site is assigned
            }


            /// <summary>
            /// Relies only on name matching, so shared properties such as DiskPath carry over while
            /// ConnectionString gets nothing from this map.
            /// </summary>
            private void MapDataSourceInputDtoToDataSourceConnectionDto()
            {
                this.CreateMap<DataSourceInputDto, DataSourceConnctionInputDto>();
            }
        }
}
