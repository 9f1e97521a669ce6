/*
 * Runs a resumable, slice-based file upload service that keeps uploaded files in a per-user folder
 * and records them in the catalog. A client first gets an upload identifier from
 * GetNewUploadIdentifier or GetResumeUploadIdentifier; the identifier wraps a parent folder path
 * that UploadSlice and GetUploadStatus turn back into that folder. UploadSlice is then called
 * repeatedly, each slice starting at the file's current length, and finishes a completed zip by
 * extracting it either inline or on a background task. GetUploadStatus is polled while a
 * background extraction runs. ImportLayer turns the uploaded path into a catalog layer. The upload
 * entry points resolve and check the caller through GetUser, and all instances share one static
 * running total of bytes reserved by in-flight slices, which feeds the storage-limit checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxvaTo.Common;
using IxvaTo.Common.Localization;
using System.Web;
using Catalog.Model;
using LanriDor.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using NHibernate;
using System.Dynamic;
using System.Reflection.Metadata.Ecma335;

namespace LanriDor.Web.Internal.SGUploadProvider
{
    /// <summary>
    /// Holds no instance state; the only shared state is the static reservation counter and its
    /// lock object declared further down.
    /// </summary>
    public class SGUpload : ISGUpload
    {
        #region Public Functions

        /// <summary>
        /// Has an empty body, so the call succeeds without resolving the user or touching storage.
        /// </summary>
        public void Ping(HttpContext context)
        {
        }

        public void PingOptions(HttpContext context)
        {
        }

        /// <summary>
        /// Advertises that zip uploads split into several parts are accepted, which UploadSlice
        /// handles through the isZipPartsMode extra parameter.
        /// </summary>
        public SGUploadCapabilities GetCapabilities(HttpContext context)
        {
            return new SGUploadCapabilities()
                {
                    IsZipMultiPartsAllowed = true
                };
        }

        /// <summary>
        /// Returns capabilities with every property left at its default, so the multi-part zip flag
        /// is not set here.
        /// </summary>
        public SGUploadCapabilities GetCapabilitiesOptions(HttpContext context)
        {
            return new SGUploadCapabilities()
                {
                };
        }

        /// <summary>
        /// Builds the parent folder for a fresh upload as the user's path-safe name plus a new
        /// GUID, so each call yields a distinct folder under that user.
        /// </summary>
        public string GetNewUploadIdentifier(HttpContext context)
        {
            try
            {
                User user = GetUser(context);

                string username = user.Username;
                string usernameForPath = UploadHelper.GetUsernameForPath(username);
                // Example: a path name "jdoe" gives "jdoe/3f2a…" on Linux or "jdoe\3f2a…" on
                // Windows, depending on Path.Combine's separator.
                string path = Path.Combine(usernameForPath, Guid.NewGuid().ToString());
                // The returned string is later passed to CatalogAPI.Unprotect by UploadSlice and
                // GetUploadStatus, and a null result there is rejected as an unknown identity.
                return CatalogAPI.Protect(path);
            }
            catch (Exception e)
            {
                // Any failure, including the GetUser checks, is logged and rethrown as a
                // WebException that carries the parsed message.
                string error = string.Format("GetNewUploadIdentifier failed: {0}", Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
        }

        /// <summary>
        /// Rebuilds an upload identifier from a file the user already has, so further slices go
        /// into the same parent folder as the earlier ones.
        /// </summary>
        public string GetResumeUploadIdentifier(HttpContext context, string relativePath)
        {
            try
            {
                // Clients may send Windows-style separators; on other platforms they are turned
                // into '/' so that path lookups match. A null path stays null.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    relativePath = relativePath?.Replace('\\', '/');
                }
                User user = GetUser(context);

                string fullPath = UploadHelper.GetFullPath(user, relativePath);
                List<FileData> lff = UploadHelper.GetFileData(user, fullPath);
                // A path with no catalog record cannot be resumed, so it fails here rather than
                // handing out an identifier for an unknown folder.
                if (lff.Count == 0)
                {
                    throw new Exception("Expecting parent directory: " + relativePath);
                }
                // Only the first record is used; its directory becomes the parent that the new
                // identifier wraps.
                string parent = Path.GetDirectoryName(lff[0].RelativePath);
                return CatalogAPI.Protect(parent);
            }
            catch (Exception e)
            {
                string error = string.Format("GetResumeUploadIdentifier failed: {0}", Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
        }

        /// <summary>
        /// Reports the stored state of one or more paths so the client can decide where to resume
        /// or whether the file is already done.
        /// </summary>
        public List<FileData> GetMetaData(HttpContext context, string relativePath, string hashcode)
        {
            var lfd = new List<FileData>();
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    relativePath = relativePath?.Replace('\\', '/');
                }
                User user = GetUser(context);

                // Checking 'relativePath' may be list of relative pathes
                string[] relativePathes = relativePath?.Split('|') ?? new string[0];
                foreach (string path in relativePathes)
                {
                    // A null hashcode is passed on as an empty string.
                    List<FileData> llfd = UploadHelper.GetFileData(user, path, hashcode ?? "");
                    if (llfd != null)
                    {
                        foreach (FileData fd in llfd)
                        {
                            string fullPath = UploadHelper.GetFullPath(user, fd.RelativePath);

                            // A folder counts as complete, so its current size is set to its
                            // original size; a regular file takes its real length on disk instead,
                            // and a missing path keeps whatever CurrentSize the record came with.
                            if (Directory.Exists(fullPath))
                            {
                                fd.CurrentSize = fd.OriginalSize;
                            }
                            else if (fullPath!=null && File.Exists(fullPath))
                            {
                                var lengthLocal = new FileInfo(fullPath).Length;
                                fd.CurrentSize = lengthLocal;
                            }

                            // A record is returned only when something is stored and it is either
                            // partial or already linked to a catalog item. Example: original 100
                            // bytes with 40 on disk is returned as a resume point; a complete
                            // 100-byte file whose CatalogId is -1 is left out.
                            if (fd.CurrentSize != 0)
                            {
                                if (fd.CurrentSize != fd.OriginalSize || fd.CatalogId != -1)
                                {
                                    lfd.Add(fd);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string error = string.Format("GetMetaData failed: {0}", Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
            return lfd;
        }

        /// <summary>
        /// Appends one slice from the request stream to the target file, then, once the file
        /// reaches totalSize and it is a zip, starts extraction. Storage is reserved for the whole
        /// request while it runs and released in the finally block on every path, including
        /// validate-only calls and failures.
        /// </summary>
        public async Task<List<FileData>> UploadSlice(HttpContext context, string uploadIden, string relativePath, long sliceStart,
                                                      long sliceSize, long totalSize, string fileHash, long modifiedTicks,
                                                      string extraParams, string existingFlyId, Stream stream)
        {
            FileInfo targetFile = null;
            string fullPath = null;

            FileData fileData = new FileData();
            List<FileData> lfd = new List<FileData>();
            long uploadSizeLeft = 0;
            bool overrideFolder = false;
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    relativePath = relativePath?.Replace('\\', '/');
                }

                /// Get special parameters
                bool isZip = (GetSpecialParam(extraParams, "isZip") ?? "").ToLower() == "true";
                bool isValidateRequest = (GetSpecialParam(extraParams, "validate") ?? "").ToLower() == "true";
                bool extractZipAsync = (GetSpecialParam(extraParams, "extractZipAsync") ?? "").ToLower() == "true";
                long zipContentSize = 0;
                // A missing or unparsable value leaves zipContentSize at 0, because TryParse
                // writes 0 on failure.
                long.TryParse(GetSpecialParam(extraParams, "zipContentSize") ?? "0", out zipContentSize);

                // extra zip parameters for multiparts upload
                bool isZipPartsMode = (GetSpecialParam(extraParams, "isZipPartsMode") ?? "").ToLower() == "true";
                long totalZipContentSize = 0;
                long.TryParse(GetSpecialParam(extraParams, "totalZipContentSize") ?? "0", out totalZipContentSize);
                string zipPartsModeStep = (GetSpecialParam(extraParams, "zipPartsModeStep") ?? "").ToLower();
                // In parts mode the step has to be one of the five listed names, compared after
                // lowercasing; anything else, including an empty step, stops the upload before any
                // storage is reserved.
                if (isZipPartsMode && !Array.Exists(new[] { "start", "startpart", "inprogresspart", "donepart", "doneall" },
                        x => x == zipPartsModeStep))
                {
                    throw new Exception("Unknown ZipPartsMode step: " + zipPartsModeStep);
                }

                User user = GetUser(context);

                // Reserves the larger of the file size and the declared unpacked zip size.
                // Example: a 10 MB zip that declares zipContentSize 40 MB reserves 40 MB.
                // uploadSizeLeft stays 0 until here, so a failure earlier makes the finally block
                // subtract nothing.
                uploadSizeLeft = Math.Max(totalSize, isZip ? zipContentSize : 0);
                lock (o_CurrentActiveUploadsSizeLocker)
                {
                    // The counter is static, so the reservation adds to the slices running in
                    // every other request in this process.
                    m_CurrentActiveUploadsSize += uploadSizeLeft;
                }
                // The limit check receives the running total of all in-flight reservations,
                // including this one, rather than this file alone.
                UploadHelper.ValidateStorageLimit(user, m_CurrentActiveUploadsSize);

                // A validate request stops after the limit check, writing nothing; its reservation
                // is still released by the finally block.
                if (isValidateRequest)
                {
                    return new List<FileData>();
                }

                // The identifier must unwrap to a parent folder; the relative path from the client
                // is then resolved under it.
                string parent = CatalogAPI.Unprotect(uploadIden);
                if (parent == null)
                {
                    throw new Exception("Unknown upload identity: " + uploadIden);
                }
                //check if the current layer is admin layer assigned to logged in user
                Layer existsLayerWithFlyId = SFSSettings.Instance.GetLayer(SFSSettings.Instance.GetServerSite(user.CatalogItem.Site.Name), existingFlyId);
                // A zip aimed at an existing layer owned by the caller is redirected into that
                // layer's resources folder, and overrideFolder then changes how the record, the
                // folder and the zip are handled further down.
                if (existsLayerWithFlyId != null && relativePath.EndsWith(".zip") && existsLayerWithFlyId.CatalogItem.ItemUser.Id == user.CatalogItem.Id)
                {
                    //overwrite resources folder data (delete all old files asynchronously - delete in HandleZip)
                    var resourcesFolderRelativePath = existsLayerWithFlyId.CatalogItem.ResourcesFolderId.RelativePath;
                    // The parent becomes the resources folder's relative path with its "\data"
                    // segment removed.
                    parent = resourcesFolderRelativePath.Replace(@"\data", "");
                    overrideFolder = true;
                }

                // Both paths are resolved before the containment check, so a relative path that
                // climbs out of the parent folder is rejected before anything is written.
                string parentFullPath = UploadHelper.GetFullPath(user, parent);
                relativePath = Path.Combine(parent, relativePath);
                fullPath = UploadHelper.GetFullPath(user, relativePath);
                if (fullPath == null || parentFullPath == null || !IsPathInsideFolder(fullPath, parentFullPath))
                {
                    throw new Exception("Invalid upload path: " + relativePath);
                }

                targetFile = new FileInfo(fullPath);
                // Slices must arrive in order: a new file must start at 0 and an existing one at
                // exactly its current length. Example: with 16384 bytes on disk, a slice at 16384
                // is accepted and one at 8192 throws the localized size-mismatch error.
                if ((!targetFile.Exists && sliceStart > 0) || (targetFile.Exists && sliceStart != targetFile.Length))
                {
                    throw new Exception(string.Format(Localization.L._("SGUpload_MismatchFileSize"), sliceStart,
                                                       targetFile.Exists ? targetFile.Length : 0));
                }
                // The catalog record is created or reused unless the upload overwrites an existing
                // folder, except at the "start" step of a parts upload, which still gets a record.
                if (!overrideFolder || (isZipPartsMode && zipPartsModeStep == "start"))
                {
                    //for now all file types are ok
                    string fileType = "";
                    // The file type is taken from the name's suffix, ".Mobile.fly" being tested
                    // before the shorter ".fly"; any other name keeps an empty type and goes down
                    // the generic branch below.
                    if (relativePath.EndsWith(".Mobile.fly"))
                    {
                        fileType = "TE_PROJECT_MOBILE";
                    }
                    else if (relativePath.EndsWith(".fly"))
                    {
                        fileType = "TE_PROJECT_DESKTOP";
                    }
                    if (relativePath.EndsWith(".kml"))
                    {
                        fileType = "TE_PROJECT_WEB";
                    }

                    // In parts mode with a positive totalZipContentSize the record carries the
                    // size of all parts together; otherwise it carries this file's totalSize.
                    var totalRecordSize = isZipPartsMode && totalZipContentSize > 0 ? totalZipContentSize : totalSize;
                    if (existsLayerWithFlyId != null && existsLayerWithFlyId.CatalogItem.ItemUser.Id == user.CatalogItem.Id && fileType != "")
                    {
                        var layer = CatalogAPI.Instance.GetLayersByDatasourceIdAndType(existsLayerWithFlyId.CatalogItem.ResourcesFolderId.Id, UploadHelper.GetFileType(fileType));
                        fileData = UploadHelper.GetFileData(user.CatalogItem.Site, fullPath);
                        // An existing record is reused only when its CurrentSize equals this
                        // slice's start; otherwise a new record is added for the file. Project
                        // files of an owned layer are linked to that layer's id, others get 0.
                        if (fileData == null || fileData.CurrentSize != sliceStart)
                        {
                            fileData = UploadHelper.AddNewRepoRecord(targetFile.FullName, targetFile.Name, relativePath, fileHash, totalRecordSize, new DateTime(modifiedTicks), layer.Id, user, false);
                        }
                    }
                    else
                    {
                        fileData = UploadHelper.GetFileData(user.CatalogItem.Site, fullPath);
                        if (fileData == null || fileData.CurrentSize != sliceStart)
                        {
                            fileData = UploadHelper.AddNewRepoRecord(targetFile.FullName, targetFile.Name, relativePath, fileHash, totalRecordSize, new DateTime(modifiedTicks), 0, user, false);
                        }
                    }
                }

                // When overwriting an existing layer's folder, the directory is not created here.
                if (!Directory.Exists(targetFile.DirectoryName) && !overrideFolder)
                {
                    Directory.CreateDirectory(targetFile.DirectoryName);
                }
                // The write position comes from the file on disk, which the earlier check has
                // already matched against sliceStart.
                long currentFileSize = (targetFile.Exists ? targetFile.Length : 0);
                int readCount = 0;

                // The buffer is at most BYTES_PER_CHUNK bytes and smaller when the slice is
                // smaller. Example: sliceSize 3000 gives a 3000-byte buffer, sliceSize 20000 gives
                // 8192.
                int bufferSize = sliceSize < BYTES_PER_CHUNK ? (int)sliceSize : BYTES_PER_CHUNK;
                byte[] buffer = new Byte[bufferSize];

                // OpenOrCreate followed by a seek to the current length makes the write an append
                // that keeps the bytes already stored.
                using (FileStream writer = new FileStream(targetFile.FullName, FileMode.OpenOrCreate))
                {
                    writer.Seek(currentFileSize, SeekOrigin.Begin);
                    readCount = await stream.ReadAsync(buffer, 0, buffer.Length);
                    // Copies until the request stream ends, so the bytes written are set by the
                    // stream and not by sliceSize; currentFileSize tracks the new length for the
                    // completion test.
                    while (readCount != 0)
                    {
                        await writer.WriteAsync(buffer, 0, readCount);
                        currentFileSize = currentFileSize + readCount;
                        readCount = await stream.ReadAsync(buffer, 0, buffer.Length);
                    }
                }

                // Only a slice that brings the file to exactly totalSize triggers zip handling;
                // earlier slices just return their progress.
                if (totalSize == currentFileSize)
                {
                    if (isZip || (isZipPartsMode && (zipPartsModeStep == "donepart" || zipPartsModeStep == "doneall")))
                    {
                        string errorMsg = null;
                        // Measures the real unpacked size from the archive; a damaged archive
                        // yields 0, which skips the second limit check.
                        zipContentSize = GetZipContentSize(targetFile.FullName, out errorMsg);
                        if (zipContentSize > 0)
                        {
                            // Swaps this upload's reservation for the measured unpacked size and
                            // checks the limit again before anything is extracted.
                            UploadHelper.ValidateStorageLimit(user, m_CurrentActiveUploadsSize - uploadSizeLeft + zipContentSize);
                        }

                        var zipRecordSize = isZipPartsMode && totalZipContentSize > 0 ? totalZipContentSize : totalSize;
                        // With extractZipAsync the call returns at once, with ExtractZipInProgress
                        // set, and the client learns the outcome through GetUploadStatus.
                        if (extractZipAsync)
                        {
                            fileData.ExtractZipInProgress = true;
                            // The background task's result is not awaited; a failure is only
                            // logged by the OnlyOnFaulted continuation, with the localized
                            // extract-failed message.
                            var t = Task.Run(() => HandleZip(targetFile, fullPath, relativePath, overrideFolder, fileHash, zipRecordSize, user, isZipPartsMode, zipPartsModeStep))
                                .ContinueWith(task => Logger.Error(string.Format(Localization.L._("SGUpload_ExtractZipFailed"), relativePath, Logger.ParseException(task.Exception.GetBaseException())), task.Exception.GetBaseException()),
                                    TaskContinuationOptions.OnlyOnFaulted);
                        }
                        else
                        {
                            // Already inside async function, no need to create a separate task
                            var fileDataFromHandleZip = await HandleZip(targetFile, fullPath, relativePath, overrideFolder, fileHash, zipRecordSize, user, isZipPartsMode, zipPartsModeStep);
                            // HandleZip returns null when it overwrote an existing folder without
                            // registering a new record, so the slice's own record is kept in that
                            // case.
                            if (fileDataFromHandleZip != null)
                            {
                                fileData = fileDataFromHandleZip;
                            }
                        }
                    }
                }

                // The returned record reports the size now on disk, which is the next sliceStart
                // the client must send.
                fileData.CurrentSize = currentFileSize;
                lfd.Add(fileData);

                if (!isValidateRequest)
                {
                    // Records the slice in upload statistics with sizes, the server host entry,
                    // the user's site and the client IP.
                    Catalog.StatisticsAPI.StatisticsAPI.Instance.AddUploadData(
                        fullPath,
                        Path.GetFileName(fullPath),
                        totalSize,
                        sliceSize,
                        null,
                        System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()),
                        user.CatalogItem.Site,
                        user.CatalogItem,
                        Methods.GetIPAddress(context, CatalogAPI.Instance.ServerHostIP));
                }
            }
            catch (SGStorageLimitException ex)
            {
                // Limit violations are reported as a user message before being rethrown as a
                // WebException with the bare limit message.
                HandleStorageLimitException(ex);
                throw new WebException(ex.Message);
            }
            catch (Exception e)
            {
                string error = string.Format(Localization.L._("SGUpload_UploadSliceFailed"), relativePath, Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
            finally
            {
                // Releases exactly what was reserved at the start, keeping the shared counter
                // balanced whether the call returned or threw.
                lock (o_CurrentActiveUploadsSizeLocker)
                {
                    m_CurrentActiveUploadsSize -= uploadSizeLeft;
                }
            }
            return lfd;
        }

        /// <summary>
        /// Posts an error message for a storage-limit breach, choosing the operation by whether the
        /// site, group or user limit was hit; any other entity type posts nothing.
        /// </summary>
        private void HandleStorageLimitException(SGStorageLimitException ex)
        {
            // The exception's entity object is cast to CatalogUser for every entity type, and its
            // site is attached to the message.
            CatalogUser user = (CatalogUser)ex.EntityObject;
            switch (ex.EntityType)
            {
                case SGEntityType.Site:
                    Catalog.MessagesAPI.MessagesAPI.Instance.AddMessage(
                        IxvaTo.Common.MessageLevel.Error,
                        ex.Message,
                        ex.Message,
                        IxvaTo.Common.OperationTypeEnum.Upload,
                        IxvaTo.Common.OperationEnum.UploadStorageLimitSite,
                        user.Site,
                        user);
                    break;
                case SGEntityType.Group:
                    Catalog.MessagesAPI.MessagesAPI.Instance.AddMessage(
                        IxvaTo.Common.MessageLevel.Error,
                        ex.Message,
                        ex.Message,
                        IxvaTo.Common.OperationTypeEnum.Upload,
                        IxvaTo.Common.OperationEnum.UploadStorageLimitGroup,
                        user.Site,
                        user);
                    break;
                case SGEntityType.User:
                    Catalog.MessagesAPI.MessagesAPI.Instance.AddMessage(
                        IxvaTo.Common.MessageLevel.Error,
                        ex.Message,
                        ex.Message,
                        IxvaTo.Common.OperationTypeEnum.Upload,
                        IxvaTo.Common.OperationEnum.UploadStorageLimitUser,
                        user.Site,
                        user);
                    break;
            }
        }

        /// <summary>
        /// Tells a polling client whether its upload has been recorded and whether zip extraction
        /// has finished.
        /// </summary>
        public async Task<List<FileData>> GetUploadStatus(HttpContext context, string uploadIden, string relativePath)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                relativePath = relativePath?.Replace('\\', '/');
            }
            User user = GetUser(context);

            // Throws an unknown-identity error directly; unlike the other entry points, errors
            // here are not wrapped in a WebException.
            string parent = CatalogAPI.Unprotect(uploadIden);
            if (parent == null)
            {
                throw new Exception("Unknown upload identity: " + uploadIden);
            }

            // Awaits an already completed task; the rest of the method runs synchronously.
            await Task.CompletedTask;

            relativePath = Path.Combine(parent, relativePath);
            string fullPath = UploadHelper.GetFullPath(user, relativePath);

            // Checking initial upload
            FileData fd = UploadHelper.GetFileData(user.CatalogItem.Site, fullPath);
            // A record still present at the zip's own path means the archive has not yet been
            // replaced by its folder record, so any ".zip" name is reported as still extracting.
            if (fd != null)
            {
                // Notify file uploaded and zip extracting in progress
                if (relativePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    fd.ExtractZipInProgress = true;
                }
                return new List<FileData> { fd };
            }

            // Checking status of zip extracting
            var zipFileRemoved = Regex.Replace(fullPath, @"[.]zip$", "", RegexOptions.IgnoreCase);
            // HandleZip registers the folder at the zip path minus ".zip", so a record there means
            // extraction is done. Example: ".../maps.zip" is looked up as ".../maps".
            fd = UploadHelper.GetFileData(user.CatalogItem.Site, zipFileRemoved);
            if (fd != null)
            {
                return new List<FileData> { fd };
            }

            // File not found in database, still uploading
            return new List<FileData> { };
        }

        /// <summary>
        /// Registers uploaded content as catalog layers, either attaching a new project version to
        /// an existing owned layer or importing a new layer, and returns the resulting catalog ids.
        /// </summary>
        public async Task<List<FileData>> ImportLayer(HttpContext context, string relativePath, string layerName, string description,
            string tags, string read, string write, string fileType, long blockWidth, string dataFolderId,
            long categoryId, string existingFlyId, string flyContainedLayersArray)
        {
            List<FileData> lfd = new List<FileData>();
            FileData fileData = new FileData();
            bool overrideFolder = false;
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    relativePath = relativePath?.Replace('\\', '/');
                }
                User user = GetUser(context);
                //check if the current layer is admin layer assigned to logged in user
                Layer layerExists = SFSSettings.Instance.GetLayer(SFSSettings.Instance.GetServerSite(user.CatalogItem.Site.Name), existingFlyId);
                // An existing owned layer with an empty relative path means its resources folder
                // was overwritten, and only that folder's id is returned further down.
                if (layerExists != null && string.IsNullOrEmpty(relativePath) && layerExists.CatalogItem.ItemUser.Id == user.CatalogItem.Id)
                {
                    //overwrite resources folder data (delete all old files asynchronously - delete in HandleZip)
                    overrideFolder = true;
                }
                // The body is optional: a missing or non-JSON body is swallowed and leaves an
                // empty object.
                JObject bodyObj = new JObject();
                try
                {
                    // read auzerization header and body (body may not exsists)
                    string str = (await Methods.ReadPostBody(context));
                    bodyObj = JObject.Parse(str);
                }
                catch
                {
                }

                // keep contained layers data as JArray of catalog ids
                JArray flyContainedLayersFinalArray = new JArray();
                try
                {
                    JArray flyContainedLayersJObject = new JArray();
                    // The contained-layer list is read from the body when it holds a JSON array.
                    if (bodyObj?["flyContainedLayersArray"] != null)
                    {
                        if (bodyObj["flyContainedLayersArray"].Type == JTokenType.Array)
                        {
                            flyContainedLayersJObject = bodyObj["flyContainedLayersArray"] as JArray;
                        }
                    }

                    //when uploading to server
                    if ((flyContainedLayersJObject.Count == 0) && !string.IsNullOrEmpty(flyContainedLayersArray))
                    {
                        // The query parameter is used only when the body supplied no entries.
                        flyContainedLayersJObject = JArray.Parse(flyContainedLayersArray);
                    }
                    foreach (var jval in flyContainedLayersJObject)
                    {
                        // Each entry is cast to JValue, so an object or array inside the list
                        // throws and ends up in the parse-failure error below.
                        var jvalString = (JValue)jval;

                        //mpt, tbp and cpt layers should be handled differently
                        var layer = SFSSettings.Instance.GetLayer(SFSSettings.Instance.GetServerSite(user.CatalogItem.Site.Name), jvalString.ToString());

                        //also do the same trick here just in case
                        if (layer == null)
                        {
                            // Names ending in .mpt, .tbp or .cpt are retried with that suffix
                            // removed. Example: "roads.mpt" is looked up again as "roads".
                            if (jvalString.ToString().EndsWith(".mpt", StringComparison.OrdinalIgnoreCase) ||
                                jvalString.ToString().EndsWith(".tbp", StringComparison.OrdinalIgnoreCase) ||
                                jvalString.ToString().EndsWith(".cpt", StringComparison.OrdinalIgnoreCase))
                            {
                                var tmpVal = Regex.Replace(jvalString.ToString(), @"\.mpt$|\.tbp$|\.cpt$", "");

                                layer = SFSSettings.Instance.GetLayer(SFSSettings.Instance.GetServerSite(user.CatalogItem.Site.Name), tmpVal);
                            }
                        }

                        if (layer != null)
                        {
                            // Only entries that resolve to a layer are kept, stored by catalog id;
                            // unresolved names are dropped without error.
                            flyContainedLayersFinalArray.Add(layer.CatalogId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while building the list is rethrown with the raw parameter in
                    // the localized message and the original exception as inner.
                    throw new Exception(string.Format(Localization.L._("SGUpload_FailedToParse_Parameter_FlyContainedLayersArray"), flyContainedLayersArray), ex);
                }

                // Branches: overwrite returns the resources folder; an owned layer with a project
                // file type gets a new version; everything else is imported as a new layer.
                if (!overrideFolder)
                {
                    if (layerExists != null && layerExists.CatalogItem.ItemUser.Id == user.CatalogItem.Id && IsProjectFile(fileType))
                    {
                        //update project and layer with latest PM on this uri
                        var layer = CatalogAPI.Instance.GetLayersByDatasourceIdAndType(layerExists.CatalogItem.ResourcesFolderId.Id, UploadHelper.GetFileType(fileType));
                        FileRepository file = CatalogAPI.Instance.GetFileRepositoryByRelativePath(relativePath);
                        if (layer != null)
                        {
                            //add project version
                            var projectVer = new ProjectVersionings();
                            projectVer.FileRepository = file;
                            projectVer.CatalogItem = layer;
                            projectVer.FlyContainedLayersArray = flyContainedLayersFinalArray.ToString();
                            projectVer.CreatedAt = DateTime.Now.ToUniversalTime();
                            CatalogAPI.Instance.AddProjectVersionings(new List<ProjectVersionings>() { projectVer });

                            // The version id is read back after AddProjectVersionings and falls
                            // back to 0 when none is set.
                            layer.ProjectVersionId = projectVer?.Id ?? 0;
                        }

                        // The layer is updated with the stored file's path, size and the
                        // contained-layer list.
                        CatalogAPI.Instance.UpdateLayerWithFileRepositoryDetails(layer, file.RelativePath, file.FileSize, flyContainedLayersFinalArray.ToString(), true);
                        fileData.CatalogId = layer.Id;
                        fileData.CatalogIdOut = layer.Id.ToString();
                    }
                    else
                    {
                        if (relativePath.EndsWith(".zip"))
                        {
                            // A zip path is cut at its last ".zip", matching the folder HandleZip
                            // registered for the extracted content.
                            relativePath = relativePath.Substring(0, relativePath.LastIndexOf(".zip"));
                        }

                        //full path
                        string fullPath = UploadHelper.GetFullPath(user, relativePath);
                        // A null full path means the user's storage root could not be resolved,
                        // reported as an unknown username.
                        if (fullPath == null)
                        {
                            throw new Exception(string.Format("Unknown username: {0}", user.Username));
                        }

                        var listOfDataFiles = UploadHelper.GetFileData(user, fullPath);
                        // With no stored record, a bare FileData carrying only the path is used so
                        // the ids from the import can still be returned.
                        if (listOfDataFiles.Count == 0)
                        {
                            fileData = new FileData()
                            {
                                RelativePath = relativePath
                            };
                        }
                        else
                        {
                            fileData = listOfDataFiles[0];
                        }

                        // An empty layer name is passed on as null.
                        layerName = string.IsNullOrEmpty(layerName) ? null : layerName;

                        // Insert spatial item into DB
                        CatalogIdDetails catalogIdDetails = UploadHelper.ImportNewLayers(user, relativePath, layerName, description, tags, read, write, fileType, blockWidth, dataFolderId, categoryId, flyContainedLayersFinalArray.ToString());
                        // The import's catalog id, its display form and the data folder id are
                        // copied onto the returned record.
                        fileData.CatalogId = catalogIdDetails.CatalogId;
                        fileData.CatalogIdOut = catalogIdDetails.CatalogIdOut;
                        fileData.DataFolderId = catalogIdDetails.DataFolderId;

                        //add project version
                        if (!relativePath.EndsWith(@"\data") && IsProjectFile(fileType))
                        {
                            // For project files not under a "\data" path, the layer of that type
                            // in the new data folder gets a version record and is saved again with
                            // the version id.
                            var layer = CatalogAPI.Instance.GetLayersByDatasourceIdAndType(fileData.DataFolderId, UploadHelper.GetFileType(fileType));
                            if (layer != null)
                            {
                                FileRepository file = CatalogAPI.Instance.GetFileRepositoryByRelativePath(layer.RelativePath);
                                var projectVer = new ProjectVersionings();
                                projectVer.FileRepository = file;
                                projectVer.CatalogItem = layer;
                                projectVer.FlyContainedLayersArray = flyContainedLayersFinalArray.ToString();
                                projectVer.CreatedAt = DateTime.Now.ToUniversalTime();
                                CatalogAPI.Instance.AddProjectVersionings(new List<ProjectVersionings>() { projectVer });

                                layer.ProjectVersionId = projectVer?.Id ?? 0;
                                CatalogAPI.Instance.UpdateLayers(new List<SpatialItem>() { layer }, false);
                            }
                        }
                    }
                }
                else
                {
                    // The overwrite case returns the resources folder's id and description rather
                    // than a layer's.
                    fileData.CatalogId = layerExists.CatalogItem.ResourcesFolderId.Id;
                    fileData.CatalogIdOut = layerExists.CatalogItem.ResourcesFolderId.CatalogIDDescription;
                }
                lfd.Add(fileData);

                // The layer is looked up again by the final catalog id so that statistics record
                // its full path and item, with zero sizes.
                Layer layerRef = SFSSettings.Instance.GetLayer(SFSSettings.Instance.GetServerSite(user.CatalogItem.Site.Name), fileData.CatalogId.ToString());

                Catalog.StatisticsAPI.StatisticsAPI.Instance.AddUploadData(
                    layerRef.FullPath,
                    Path.GetFileName(layerRef.FullPath),
                    0,
                    0,
                    layerRef.CatalogItem,
                    System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()),
                    user.CatalogItem.Site,
                    user.CatalogItem,
                    Methods.GetIPAddress(context, CatalogAPI.Instance.ServerHostIP));
            }
            catch (SGStorageLimitException ex)
            {
                HandleStorageLimitException(ex);
                throw new WebException(ex.Message);
            }
            catch (Exception e)
            {
                string error = string.Format(Localization.L._("SGUpload_ImportLayerFailed"), relativePath, Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
            return lfd;
        }

        /// <summary>
        /// Matches the three project type names case-insensitively; a null fileType throws a
        /// NullReferenceException.
        /// </summary>
        public bool IsProjectFile(string fileType)
        {
            if (fileType.Equals("TE_PROJECT_DESKTOP", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (fileType.Equals("TE_PROJECT_MOBILE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (fileType.Equals("TE_PROJECT_WEB", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports used, limit and remaining storage for the caller's user, group and site; the
        /// limit fields stay at their defaults where no limit is set.
        /// </summary>
        public StorageStatus GetStorageStatus(HttpContext context)
        {
            try
            {
                User user = GetUser(context);

                var storageStaus = new StorageStatus();
                storageStaus.UserStorage = new StorageItem();
                storageStaus.GroupStorage = new StorageItem();
                storageStaus.SiteStorage = new StorageItem();

                var catalogUser = user.CatalogItem;
                var userStorage = storageStaus.UserStorage;
                userStorage.CurrentStorage = CatalogAPI.Instance.GetUserTotalStorageSize(catalogUser);
                userStorage.CurrentStorageDescription = Methods.CalcFileSizeSuffix((long)userStorage.CurrentStorage, false);
                if (catalogUser.LimitStorageFlag)
                {
                    userStorage.IsLimited = true;
                    // The limit is configured in megabytes and stored in bytes. Example: 5 MB
                    // becomes 5 * 1024 * 1024 = 5242880.
                    userStorage.StorageLimit = catalogUser.LimitStorageValueMB * 1024 * 1024;
                    userStorage.StorageLimitDescription = Methods.CalcFileSizeSuffix((long)userStorage.StorageLimit, false);
                    // Remaining is clamped at zero, so usage beyond the limit reports 0 remaining
                    // rather than a negative figure.
                    userStorage.RemainingStorage = userStorage.StorageLimit - Math.Min(userStorage.CurrentStorage, userStorage.StorageLimit);
                    userStorage.RemainingStorageDescription = Methods.CalcFileSizeSuffix((long)userStorage.RemainingStorage, false);
                    // Stores 100 times one minus the remaining-to-limit ratio, floored at zero and
                    // rounded to three decimals; with nothing used it is 0, and with nothing
                    // remaining it is 100.
                    userStorage.RemainingStoragePercentage = Math.Max(((0.0d / 100.0) + (1.0 - userStorage.RemainingStorage / userStorage.StorageLimit)), 0) * 100;
                    userStorage.RemainingStoragePercentage = Math.Round(userStorage.RemainingStoragePercentage, 3, MidpointRounding.ToEven);
                }

                // The group block repeats the user calculation with the group's totals and limit.
                var catalogGroup = user.CatalogItem._Group;
                var groupStorage = storageStaus.GroupStorage;
                groupStorage.CurrentStorage = CatalogAPI.Instance.GetGroupTotalStorageSize(catalogGroup);
                groupStorage.CurrentStorageDescription = Methods.CalcFileSizeSuffix((long)groupStorage.CurrentStorage, false);
                if (catalogGroup.LimitStorageFlag)
                {
                    groupStorage.IsLimited = true;
                    groupStorage.StorageLimit = catalogGroup.LimitStorageValueMB * 1024 * 1024;
                    groupStorage.StorageLimitDescription = Methods.CalcFileSizeSuffix((long)groupStorage.StorageLimit, false);
                    groupStorage.RemainingStorage = groupStorage.StorageLimit - Math.Min(groupStorage.CurrentStorage, groupStorage.StorageLimit);
                    groupStorage.RemainingStorageDescription = Methods.CalcFileSizeSuffix((long)groupStorage.RemainingStorage, false);
                    groupStorage.RemainingStoragePercentage = Math.Max(((0.0d / 100.0) + (1.0 - groupStorage.RemainingStorage / groupStorage.StorageLimit)), 0) * 100;
                    groupStorage.RemainingStoragePercentage = Math.Round(groupStorage.RemainingStoragePercentage, 3, MidpointRounding.ToEven);
                }

                // The site block repeats the same calculation with the site's totals and limit.
                var catalogSite = user.CatalogItem.Site;
                var siteStorage = storageStaus.SiteStorage;
                siteStorage.CurrentStorage = CatalogAPI.Instance.GetSiteTotalStorageSize(catalogSite);
                siteStorage.CurrentStorageDescription = Methods.CalcFileSizeSuffix((long)siteStorage.CurrentStorage, false);
                if (catalogSite.LimitStorageFlag)
                {
                    siteStorage.IsLimited = true;
                    siteStorage.StorageLimit = catalogSite.LimitStorageValueMB * 1024 * 1024;
                    siteStorage.StorageLimitDescription = Methods.CalcFileSizeSuffix((long)siteStorage.StorageLimit, false);
                    siteStorage.RemainingStorage = siteStorage.StorageLimit - Math.Min(siteStorage.CurrentStorage, siteStorage.StorageLimit);
                    siteStorage.RemainingStorageDescription = Methods.CalcFileSizeSuffix((long)siteStorage.RemainingStorage, false);
                    siteStorage.RemainingStoragePercentage = Math.Max(((0.0d / 100.0) + (1.0 - siteStorage.RemainingStorage / siteStorage.StorageLimit)), 0) * 100;
                    siteStorage.RemainingStoragePercentage = Math.Round(siteStorage.RemainingStoragePercentage, 3, MidpointRounding.ToEven);
                }

                return storageStaus;
            }
            catch (Exception e)
            {
                string error = string.Format(Localization.L._("SGUpload_GetStorageStatus"), Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
        }

        #region User Permissions For Layer

        /// <summary>
        /// Reports whether a layer exists and what the caller may do with it; an anonymous caller
        /// is allowed here and the site upload check is skipped.
        /// </summary>
        public UserPermissionsForLayer GetUserPermissionsForLayer(HttpContext context, string layerId)
        {
            // GetUser runs outside the try, so its failures reach the caller unwrapped.
            User user = GetUser(context, true, false);

            try
            {
                UserPermissionsForLayer userPermissionsForLayer = new UserPermissionsForLayer();
                // The site name comes from the request's "site" item; a missing item gives a null
                // name.
                ServerSite serverSite = SFSSettings.Instance.GetServerSite(context.Items["site"]?.ToString());
                Layer layer = SFSSettings.Instance.GetLayer(serverSite, layerId);
                // A missing layer returns the default object, with LayerExists left false.
                if (layer == null)
                {
                    //Layer should exist(for readPermission).
                    //When deleted - user is redirected to 'TE::Project upload wizard' page
                    return userPermissionsForLayer;
                }

                userPermissionsForLayer.LayerExists = true;
                userPermissionsForLayer.LayerId = layer.CatalogId;
                userPermissionsForLayer.LayerDescription = layer.CatalogIDDescription;
                userPermissionsForLayer.ReadPermission = (int)layer.CatalogItem.PublishLevelRead.Id;
                // Without a user, read and write are granted only when the layer's publish level
                // type is All; otherwise the user's own permission checks decide.
                userPermissionsForLayer.ReadAllowed = (user == null) ? layer.CatalogItem.PublishLevelRead.GetPublishLevelType() == PublishLevelType.All :
                    user.IsItemReadAllowed(layer.CatalogItem, false);
                userPermissionsForLayer.WritePermission = (int)layer.CatalogItem.PublishLevelWrite.Id;
                userPermissionsForLayer.WriteAllowed = (user == null) ? layer.CatalogItem.PublishLevelWrite.GetPublishLevelType() == PublishLevelType.All
                    : user.IsItemWriteAllowed(layer.CatalogItem);

                return userPermissionsForLayer;
            }
            catch (Exception e)
            {
                string error = string.Format(Localization.L._("SGUpload_GetUserPermissionsForLayer"), Logger.ParseException(e));
                Logger.Error(error, e);
                throw new WebException(error);
            }
        }

        #endregion

        #endregion

        #region Private Functions

        /// <summary>
        /// Resolves the caller and enforces the upload preconditions in order: signed in with a
        /// known site, allowed to upload, uploading to their own site when requested, and owning an
        /// existing storage folder.
        /// </summary>
        private User GetUser(HttpContext context, bool allowAnonymous = false, bool checkSiteUploadLimitation = true)
        {
            User user = SFSSettings.Instance.GetSGUser(context);
            // Only a missing user may return null, and only when anonymous access is allowed; a
            // signed-in user still goes through every later check.
            if (allowAnonymous && user == null)
            {
                return null;
            }
            // The site is read from the request's "site" item and must resolve; its absence counts
            // as not connected.
            ServerSite site = SFSSettings.Instance.GetServerSite(context.Items["site"]?.ToString());

            if (user == null || site == null)
            {
                throw new Exception(Localization.L._("SGUpload_NotConnectedSG"));
            }

            if (!UploadHelper.IsUserAllowedToUpload(user))
            {
                throw new Exception(Localization.L._("SGUpload_UserNotAllowed"));
            }

            // When enabled, a user may only upload to the site they belong to; the error names
            // both sites.
            if (checkSiteUploadLimitation)
            {
                if (!UploadHelper.IsUserUploadToHisSite(user, site))
                {
                    throw new Exception(string.Format(Localization.L._("SGUpload_UploadNotAvailableWrongSiteForUser"), site.Name, user.CatalogItem.Site.Name));
                }
            }

            // The user's root folder must exist on disk, which GetNewUploadIdentifier and
            // UploadSlice rely on when they build paths under it.
            string fullPath = UploadHelper.GetFullPath(user);
            if (fullPath == null || !Directory.Exists(fullPath))
            {
                throw new Exception(Localization.L._("SGUpload_BadUserTargetFolder"));
            }

            return user;
        }

        /// <summary>
        /// Tests containment after normalising both paths, with case ignored on Windows only.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            StringComparison comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // A trailing separator is forced so a sibling sharing a prefix does not pass. Example:
            // folder "/u/abc" becomes "/u/abc/", so "/u/abcd/f" fails, and "/u/abc/../x"
            // normalises to "/u/x" and fails too.
            string folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
            string pathFull = Path.GetFullPath(path);
            return pathFull.StartsWith(folderFull, comparison);
        }

        /// <summary>
        /// Reads one value from a comma-separated list of name=value or name:value pairs and
        /// returns the first match, or null when the list or the name is absent.
        /// </summary>
        private string GetSpecialParam(string extraParams, string paramName)
        {
            if (extraParams == null)
            {
                return null;
            }
            // Values cannot contain commas, and a part with leading space does not match because
            // the pattern is anchored at its start.
            var parts = extraParams.Split(',');
            foreach (string part in parts)
            {
                // The name must be followed directly by '=' or ':'. Example: in
                // "isZip=true,zipContentSize:2048", "zipContentSize" gives "2048", while "isZip"
                // does not match "isZipPartsMode=true".
                var m = Regex.Match(part, @"^" + paramName + @"[=:](.+)");
                if (m.Success)
                {
                    return m.Groups[1].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Upper bound of the copy buffer in UploadSlice, 8 KB; a smaller slice gets a smaller
        /// buffer.
        /// </summary>
        public static int BYTES_PER_CHUNK = 8 * 1024;
        private static object o_CurrentActiveUploadsSizeLocker = new object();
        /// <summary>
        /// Bytes reserved by all UploadSlice calls now running in this process; it is changed only
        /// under the locker object.
        /// </summary>
        private static long m_CurrentActiveUploadsSize = 0;

        /// <summary>
        /// Extracts a finished zip next to itself, then either registers the extracted folder and
        /// drops the zip's record, or, when overwriting a folder, deletes the zip file. It runs
        /// synchronously despite being async.
        /// </summary>
        private static async Task<FileData> HandleZip(FileInfo targetFile, string fullPath, string relativePath, bool overrideFolder,
            string fileHash, long zipContentSize, User user, bool isZipPartsMode, string zipPartsModeStep)
        {
            FileData fileData = null;

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                relativePath = relativePath?.Replace('\\', '/');
            }
            // Extracting zip archive
            string folder;
            string error;
            // Extraction failure throws the localized error with the extracted message, which the
            // background path logs and the inline path rethrows through UploadSlice.
            if (!ExtractZip(targetFile.FullName, out folder, out error))
            {
                throw new Exception(string.Format(Localization.L._("SGUpload_ExtractZipFailed"), relativePath, error));
            }

            // Every ".zip" suffix removal is anchored at the end and ignores case. Example:
            // "Maps.ZIP" becomes "Maps".
            string fullPathZipRemoved = Regex.Replace(fullPath, @"[.]zip$", "", RegexOptions.IgnoreCase);
            string relativePathZipRemoved = Regex.Replace(relativePath, @"[.]zip$", "", RegexOptions.IgnoreCase);
            string zipFileNameWithoutZip = Regex.Replace(targetFile.Name, @"[.]zip$", "", RegexOptions.IgnoreCase);
            // A new folder record is added for a normal upload, and for an overwrite only at the
            // "doneall" step of a parts upload; other overwrite steps just remove the uploaded
            // zip.
            if (!overrideFolder || (isZipPartsMode && zipPartsModeStep == "doneall"))
            {
                // Remove zip archive from DB and add folder in DB
                fileData = UploadHelper.AddNewRepoRecord(fullPathZipRemoved, zipFileNameWithoutZip,
                    relativePathZipRemoved, fileHash, zipContentSize, DateTime.MinValue, 0, user, true);
                // The zip's own record is deleted after the folder record exists, which is what
                // GetUploadStatus reads as extraction having finished.
                UploadHelper.DeleteIfExists(user.CatalogItem.Site, targetFile.FullName);
            }
            else
            {
                //if it is not first chunk delete the zip file
                UploadHelper.DeleteExistsZipFile(fullPath);
            }

            // Returns null on the overwrite path, which UploadSlice treats as keeping its own
            // record.
            return await Task.FromResult(fileData);
        }

        /// <summary>
        /// Unpacks into the directory that holds the archive and reports failure as false with
        /// message and stack trace instead of throwing.
        /// </summary>
        private static bool ExtractZip(string zipPath, out string dir, out string errorMsg)
        {
            errorMsg = null;
            dir = null;
            try
            {
                dir = Path.GetDirectoryName(zipPath);
                // Existing files with the same names are overwritten.
                ZipFile.ExtractToDirectory(zipPath, dir, true);
                return true;
            }
            catch (Exception e)
            {
                errorMsg = "Exception: " + e.Message + ", Stack: " + e.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Sums the uncompressed lengths of all entries; any failure, such as an unreadable
        /// archive, yields 0 with the message and stack in errorMsg.
        /// </summary>
        public static long GetZipContentSize(string zipPath, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                long totalSize = 0;

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The total uses the uncompressed entry length, not the compressed size,
                        // so it reflects the space extraction will take.
                        totalSize += entry.Length;
                    }
                }

                return totalSize;
            }
            catch (Exception e)
            {
                errorMsg = "Exception: " + e.Message + ", Stack: " + e.StackTrace;
                return 0;
            }
        }

        #endregion
        #region Unused functions
        /// <summary>
        /// Each Options variant returns an empty or default value without calling GetUser, so none
        /// of them touch the user, the catalog or the disk.
        /// </summary>
        public string GetNewUploadIdentifierOptions(HttpContext context)
        {
            return "";
        }

        public string GetResumeUploadIdentifierOptions(HttpContext context, string relativePath)
        {
            return "";
        }

        public List<FileData> GetMetaDataOptions(HttpContext context, string relativePath, string hashcode)
        {
            return new List<FileData>();
        }

        public List<FileData> UploadSliceOptions(HttpContext context, string uploadIden, string relativePath, long sliceStart, long sliceSize,
                                                 long totalSize, string fileHash, long modifiedTicks, string extraParams, string existingFlyId, Stream stream)
        {
            return new List<FileData>();
        }

        public List<FileData> GetUploadStatusOptions(HttpContext context, string uploadIden, string relativePath)
        {
            return new List<FileData>();
        }

        public List<FileData> ImportLayerOptions(HttpContext context, string relativePath, string layerName,
                                                 string description, string tags, string readPerms, string writePerms,
                                                 string fileType, long blockWidth, string dataFolderId, long categoryId,
                                                 string existingFlyId, string flyContainedLayersArray)
        {
            return new List<FileData>();
        }
        public StorageStatus GetStorageStatusOptions(HttpContext context)
        {
            return new StorageStatus();
        }

        public UserPermissionsForLayer GetUserPermissionsForLayerOptions(HttpContext context, string layerId)
        {
            return new UserPermissionsForLayer();
        }
        #endregion
    }
}
