using Microsoft.AspNetCore.Mvc;
using LanriDor.Web.Internal.SGUploadProvider;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanriDor.Web.Controllers
{
    /// <summary>
    /// The upload service (SGUpload) at sgupload/{operation}: each operation takes the query fields
    /// its parameters name, UploadSlice the slice's bytes as the body, and answers JSON; a failure
    /// (WebException) is answered with status 500 and its message.
    /// </summary>
    [Route("sgupload")]
    public class SGUploadController : ControllerBase
    {
        /// <summary>
        /// ASP.NET Core creates a controller per request, so this SGUpload instance is never shared
        /// between requests.
        /// </summary>
        private readonly SGUpload _upload = new SGUpload();

        /// <summary>
        /// A void action answers 200 with no body of its own.
        /// </summary>
        [AcceptVerbs("GET", "POST"), Route("Ping")]
        public void Ping() => _upload.Ping(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetCapabilities")]
        public SGUploadCapabilities GetCapabilities() => _upload.GetCapabilities(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetNewUploadIdentifier")]
        public string GetNewUploadIdentifier() => _upload.GetNewUploadIdentifier(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetResumeUploadIdentifier")]
        public string GetResumeUploadIdentifier(string relativePath) => _upload.GetResumeUploadIdentifier(HttpContext, relativePath);

        [AcceptVerbs("GET", "POST"), Route("GetMetaData")]
        public List<FileData> GetMetaData(string relativePath, string hashcode) => _upload.GetMetaData(HttpContext, relativePath, hashcode);

        /// <summary>
        /// Only POST and PUT are accepted because the slice travels as the body. The scalar
        /// parameters bind from the query, and Request.Body goes on unread. The long offsets allow
        /// files past the int range.
        /// </summary>
        [AcceptVerbs("POST", "PUT"), Route("UploadSlice")]
        public Task<List<FileData>> UploadSlice(string uploadIden, string relativePath, long sliceStart, long sliceSize, long totalSize,
            string fileHash, long modifiedTicks, string extraParams, string existingFlyId) =>
            _upload.UploadSlice(HttpContext, uploadIden, relativePath, sliceStart, sliceSize, totalSize, fileHash, modifiedTicks,
                extraParams, existingFlyId, Request.Body);

        [AcceptVerbs("GET", "POST"), Route("GetUploadStatus")]
        public Task<List<FileData>> GetUploadStatus(string uploadIden, string relativePath) => _upload.GetUploadStatus(HttpContext, uploadIden, relativePath);

        /// <summary>
        /// A missing fileType reaches SGUpload as "" rather than null. Every other missing string
        /// here stays null.
        /// </summary>
        [AcceptVerbs("GET", "POST"), Route("ImportLayer")]
        public Task<List<FileData>> ImportLayer(string relativePath, string layerName, string description, string tags, string read, string write,
            string fileType, long blockWidth, string dataFolderId, long categoryId, string existingFlyId, string flyContainedLayersArray) =>
            _upload.ImportLayer(HttpContext, relativePath, layerName, description, tags, read, write, fileType ?? "", blockWidth, dataFolderId,
                categoryId, existingFlyId, flyContainedLayersArray);

        [AcceptVerbs("GET", "POST"), Route("GetStorageStatus")]
        public StorageStatus GetStorageStatus() => _upload.GetStorageStatus(HttpContext);

        [AcceptVerbs("GET", "POST"), Route("GetUserPermissionsForLayer")]
        public UserPermissionsForLayer GetUserPermissionsForLayer(string layerId) => _upload.GetUserPermissionsForLayer(HttpContext, layerId);
    }
}
