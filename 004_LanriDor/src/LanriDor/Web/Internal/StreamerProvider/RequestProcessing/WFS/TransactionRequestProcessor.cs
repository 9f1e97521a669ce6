/*
 * Executes a WFS Transaction by parsing and authorizing the request, requiring every layer to be
 * editable and making sure the caller holds a lock on all layers. When the request names no lock,
 * a temporary one is acquired. It then opens one transactional data adapter per layer, begins a
 * transaction on each and runs the operations in request order. After that it commits every
 * adapter, invalidates cached blocks for the touched layers and renders a response with inserted,
 * updated and deleted counts. A failure inside the transaction rolls back every opened adapter and
 * rethrows, and a lock acquired by this request is released either way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using LanriDor.SFSDataAdapters;
using LanriDor.Settings;
using IxvaTo.Common.Localization;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.WFS
{
    /// <summary>
    /// Processes the Transaction Request
    /// </summary>
    public class TransactionRequestProcessor : WFSRequestProcessor
    {
        #region Member Variables
        private TransactionRequestParameters _requestParameters;
        private TransactionRequestResponse _response;
        /// <summary>
        /// One adapter per layer, keyed by layer name without regard to case; filled by
        /// BeginTransactions and looked up by the Execute methods.
        /// </summary>
        private Dictionary<string, IWFSDataProviderTransactional> _dataAdapters = new Dictionary<string, IWFSDataProviderTransactional>(StringComparer.InvariantCultureIgnoreCase);
        private List<LayerBlock> _affectedBlocks = new List<LayerBlock>();
        #endregion Member Variables

        #region Public Functions

        public TransactionRequestProcessor(HttpContext context, Version version, string postBodyString) : base(context, version, postBodyString)
        {
        }

        public override async System.Threading.Tasks.Task HandleRequest()
        {
            _requestParameters = new TransactionRequestParameters(Context, PostBodyString);
            AuthorizedLayers = _requestParameters.Layers;
            DemandPermission(_requestParameters.Layers);
            _response = new TransactionRequestResponse(Context);

            ValidateDataAdapters();

            // The session is checked in against the catalog item of the first authorized layer.
            ConcurrentUsersManager.SessionCheckin(Context, AuthorizedLayers.First().CatalogItem);

            // Captured before ValidateLock replaces an empty LockId with a new one, so only a lock
            // this request created is released in the finally block.
            bool lockAcquired = _requestParameters.LockId == Guid.Empty;
            // Called outside the try, so if it throws there is no rollback and no lock release.
            ValidateLock();

            try
            {
                BeginTransactions();

                // Operations run in the order they appeared in the request body, all inside the
                // same open transactions.
                foreach (var operation in _requestParameters.Operations)
                {
                    switch (operation.OperationType)
                    {
                        case TransactionOperationType.Insert:
                            ExecuteInsert(operation as TransactionOperationInsert);
                            break;
                        case TransactionOperationType.Update:
                            ExecuteUpdate(operation as TransactionOperationUpdate);
                            break;
                        case TransactionOperationType.Delete:
                            ExecuteDelete(operation as TransactionOperationDelete);
                            break;
                    }
                }

                CommitTransactions();

                // Runs only after a successful commit, so caches are not invalidated for changes
                // that were rolled back.
                InvalidateCaches();

                await _response.Render(Version);
            }
            catch (Exception)
            {
                try
                {
                    RollbackTransactions();
                }
                catch
                {
                }
                // The original exception is rethrown after rollback; errors from the rollback
                // itself are swallowed.
                throw;
            }
            finally
            {
                if (lockAcquired)
                {
                    ReleaseLock();
                }
            }

            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Builds one invalidation entry per layer from the blocks its adapter reports as affected
        /// and passes them all to InvalidateCacheRequestProcessor in a single call.
        /// </summary>
        private void InvalidateCaches()
        {
            List<InvalidateCacheOperation> invalidateCacheOperations = new List<InvalidateCacheOperation>();
            foreach (var layer in _requestParameters.Layers)
            {
                // Every layer in the list received an adapter in BeginTransactions, so this lookup
                // finds one.
                IWFSDataProviderTransactional dataAdapter = _dataAdapters[layer.Name];
                var invalidateCacheOperation = new InvalidateCacheOperation(layer.Name, dataAdapter.AffectedBlocks);
                invalidateCacheOperations.Add(invalidateCacheOperation);
            }
            InvalidateCacheRequestParameters requestParameters = new InvalidateCacheRequestParameters(Context, invalidateCacheOperations, false, PostBodyString);
            InvalidateCacheRequestProcessor processor = new InvalidateCacheRequestProcessor();
            processor.HandleRequest(requestParameters);
        }


        #endregion //Public Functions

        #region Private Functions

        private void ReleaseLock()
        {
            LockManager.Instance.ReleaseLock(_requestParameters.LockId);
        }

        /// <summary>
        /// Rejects the whole request before any lock or transaction if any layer is not editable.
        /// </summary>
        private void ValidateDataAdapters()
        {
            foreach (Layer layer in _requestParameters.Layers)
            {
                if (!layer.Editable)
                {
                    throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_NotSupportedOnLayer"), layer.Name));
                }
            }
        }

        /// <summary>
        /// With no LockId, a new lock is acquired for all layers and stored as the request's
        /// LockId. Otherwise every layer must be locked by the given id. Example: if layer B is
        /// locked by another id, "Transaction_LayerLocked" is thrown; if B has no lock at all, the
        /// given lock is reported as not existing.
        /// </summary>
        private void ValidateLock()
        {
            if (_requestParameters.LockId == Guid.Empty)
            {
                _requestParameters.LockId = LockManager.Instance.AcquireLock(_requestParameters.Layers);
            }
            else
            {
                foreach (Layer layer in _requestParameters.Layers)
                {
                    if (!LockManager.Instance.LayerIsLocked(layer, _requestParameters.LockId))
                    {
                        if (LockManager.Instance.LayerIsLocked(layer))
                        {
                            //The layer is locked by another lock
                            throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("Transaction_LayerLocked"), layer.Name));
                        }
                        else
                        {
                            //The lock has expired and the layer is not locked by anyone else
                            throw new StreamerException(String.Format(CultureInfo.CurrentCulture, Localization.L._("LockManager_LockDoesNotExists"), _requestParameters.LockId));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each adapter is stored before OpenConnection, so if opening or beginning fails,
        /// RollbackTransactions also reaches this adapter and all earlier ones.
        /// </summary>
        private void BeginTransactions()
        {
            foreach (Layer layer in _requestParameters.Layers)
            {
                IWFSDataProviderTransactional dataAdapter = layer.DataSource.GetAdapterInstance<IWFSDataProviderTransactional>();
                _dataAdapters[layer.Name] = dataAdapter;
                _dataAdapters[layer.Name].OpenConnection(layer.ID, layer.Name, layer.FullPath, true);
                _dataAdapters[layer.Name].BeginTransaction();
            }
        }

        /// <summary>
        /// Each call is guarded separately, so one failing adapter does not stop the rollback or
        /// close of the others.
        /// </summary>
        private void RollbackTransactions()
        {
            foreach (IWFSDataProviderTransactional dataAdapter in _dataAdapters.Values)
            {
                try { dataAdapter.RollbackTransaction(); } catch { }
                try { dataAdapter.CloseConnection(); } catch { }
            }
        }

        /// <summary>
        /// Adapters are committed one at a time. If a commit throws, the catch in HandleRequest
        /// calls RollbackTransactions on every adapter, including those already committed and
        /// closed.
        /// </summary>
        private void CommitTransactions()
        {
            foreach (IWFSDataProviderTransactional dataAdapter in _dataAdapters.Values)
            {
                dataAdapter.CommitTransaction();
                dataAdapter.CloseConnection();
            }
        }

        private void ExecuteDelete(TransactionOperationDelete operation)
        {
            // The adapter returns the number of deleted rows, which is added to the response
            // total.
            _response.TotalDeleted += _dataAdapters[operation.LayerName].Delete(operation._Layer.Attributes, operation.Condition);
        }

        private void ExecuteUpdate(TransactionOperationUpdate operation)
        {
            // The adapter returns the number of updated rows, which is added to the response
            // total.
            _response.TotalUpdated += _dataAdapters[operation.LayerName].Update(operation._Layer.Attributes, operation.Properties, operation.Condition);
        }

        /// <summary>
        /// Inserts each feature and records its id as "Layer.id", for example "Roads.17". The
        /// layer's bounding box is widened in the catalog if new geometries fall outside it, and
        /// the ids are grouped in the response by the operation's handle.
        /// </summary>
        private void ExecuteInsert(TransactionOperationInsert operation)
        {
            List<LayerBlock> addedBlocks = new List<LayerBlock>();
            var addedIds = new List<string>();
            foreach (var operationFeature in operation.Features)
            {
                // Falls back to the resolved layer's name when the parsed layer name is not a key.
                IWFSDataProviderTransactional dataAdapter = _dataAdapters.ContainsKey(operation.LayerName) ? _dataAdapters[operation.LayerName] : _dataAdapters[operation._Layer.Name];
                string addedId = dataAdapter.Insert(operation._Layer.Attributes, operationFeature.Properties);
                addedIds.Add(operation.LayerName + "." + addedId);

                // Features without a geometry give no block and do not affect the bounding box.
                var addedBlock = GetFeatureBlock(dataAdapter, operationFeature.Properties);
                if (addedBlock != null)
                {
                    addedBlocks.Add(addedBlock);
                }
            }
            var newBoundingBox = CalcNewBoundingBox(operation._Layer.BoundingBox, addedBlocks);
            // The catalog is updated only when at least one coordinate changed.
            if (newBoundingBox.x1 != operation._Layer.BoundingBox.x1 || newBoundingBox.y1 != operation._Layer.BoundingBox.y1 || newBoundingBox.x2 != operation._Layer.BoundingBox.x2 || newBoundingBox.y2 != operation._Layer.BoundingBox.y2)
            {
                Catalog.Model.CatalogAPI.Instance.UpdateBoundingBox(operation._Layer.CatalogItem, newBoundingBox);
            }

            // Counts features in the request rather than values returned by the adapter.
            _response.TotalInserted += operation.Features.Count;
            // Several Insert operations with the same handle, including the empty handle, share
            // one list of ids.
            if (_response.InsertedIds.ContainsKey(operation.Handle))
            {
                _response.InsertedIds[operation.Handle].AddRange(addedIds);
            }
            else
            {
                _response.InsertedIds[operation.Handle] = addedIds;
            }
        }

        /// <summary>
        /// Looks up the feature's geometry GML under the adapter's geometry column name when the
        /// adapter is SFSDataAdapterWFSDbBase and reports a non-empty name, otherwise under "Geom".
        /// Returns null if the properties have no such key.
        /// </summary>
        private LayerBlock GetFeatureBlock(IWFSDataProviderTransactional wfsDataProvider, Dictionary<string, string> properties)
        {
            string shapeColumnName = "Geom";
            if (wfsDataProvider is SFSDataAdapterWFSDbBase)
            {
                string shapeColumn = (wfsDataProvider as SFSDataAdapterWFSDbBase).GetGeomColumnName();
                if (!string.IsNullOrEmpty(shapeColumn))
                {
                    shapeColumnName = shapeColumn;
                }
            }
            if (!properties.ContainsKey(shapeColumnName)) return null;
            LayerBlock block = GdalLayer.ParseLayerBlockFromGML(properties[shapeColumnName]);
            return block;
        }

        /// <summary>
        /// Takes the smallest x1 and y2 and the largest x2 and y1 over the feature blocks plus the
        /// current box. Example: box (0,10,10,0) and feature (12,5,12,5) give new LayerBlock(0, 10,
        /// 12, 0).
        /// </summary>
        private LayerBlock CalcNewBoundingBox(LayerBlock boundingBoxBlock, List<LayerBlock> featureBlocks)
        {
            List<LayerBlock> layerBlocks = new List<LayerBlock>(featureBlocks);
            layerBlocks.Add(boundingBoxBlock);
            double maxX = layerBlocks.Min(x => x.x1);
            double minY = layerBlocks.Min(x => x.y2);
            double minX = layerBlocks.Max(x => x.x2);
            double maxY = layerBlocks.Max(x => x.y1);
            return new LayerBlock(maxX, maxY, minX, minY);
        }
        #endregion Private Functions
    }
}
