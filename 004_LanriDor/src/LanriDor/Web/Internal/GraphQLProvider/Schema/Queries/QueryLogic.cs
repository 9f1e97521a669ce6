/*
 * Lists the version records of a layer for a GraphQL query. After a viewer-level authorization
 * check, the versions are loaded by layer id and each is mapped to a DTO. Each DTO's creation time
 * is then rendered as a local date string using the caller's time offset.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Catalog.API;
using IxvaTo.Common;
using LanriDor.Settings;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;
using HotChocolate.Authorization;
using HotChocolate.Types;


namespace LanriDor.Web.Internal.GraphQLProvider.Schema.Queries
{
    public class QueryLogic : ObjectType
    {
        private readonly MapperServices _mapperServices;
        private readonly IConfiguration _configuration;

        public QueryLogic(MapperServices mapperServices, IConfiguration configuration)
        {
            _mapperServices = mapperServices;
            _configuration = configuration;
        }

        #region ProductVersions

        internal async Task<List<global::ProjectVersioningsDto>> GetProjectVersions(
            RecordProductVersion rcd)
        {

            //-- public-read  authorize
            AuthServices.ValidateAndAuthorize(rcd.httpContext, Catalog.Model.UserPermissionType.Viewer, true);


            var projectVersions= await ApiSettings.GetProjectVersionAsync(rcd.layerId);
            // A null or empty offset falls back to "0" before it reaches the date helper; any
            // other value is passed on as given.
            var timeOffset = string.IsNullOrEmpty(rcd.timeOffset) ? "0" : rcd.timeOffset;
            var res = new List<global::ProjectVersioningsDto>();
            foreach(var projectVersion in projectVersions)
            {
                var outProjectVersion = _mapperServices.MapProductVersioningsToDto(projectVersion);
                // CreatedAtOffset is set after mapping, so the value placed here from the record's
                // CreatedAt and the chosen offset is what the DTO carries.
                outProjectVersion.CreatedAtOffset = HelperMethods.GetLocalDateString(projectVersion.CreatedAt, timeOffset);
                res.Add(outProjectVersion);
            }
            return res;
        }
        #endregion
    }
}
