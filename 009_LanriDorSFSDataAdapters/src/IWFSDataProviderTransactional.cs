/*
 * Declares the editing contract for a WFS layer: opening and closing the source, updating,
 * deleting and inserting features with attribute lists, criteria and string property maps,
 * transaction begin, commit and rollback, and the affected layer blocks.
 */
using System.Collections.Generic;
using LanriDor.SFSDataAdapters.Filter;

namespace LanriDor.SFSDataAdapters
{
  public interface IWFSDataProviderTransactional
  {
	/// <summary>
	/// Both the new values and the criterion are passed as objects; the property map holds values
	/// as strings regardless of attribute type.
	/// </summary>
	int Update(List<LayerAttribute> attributes, Dictionary<string, string> propertiesToUpdate,
	           AbstractCriterion criterion);

	int Delete(List<LayerAttribute> attributes, AbstractCriterion criterion);
    string     Insert( List<LayerAttribute> attributes, Dictionary<string, string> properties );
    void       BeginTransaction();
    void       CommitTransaction();
    void       RollbackTransaction();
    System.Collections.Generic.IEnumerable<LayerBlock> AffectedBlocks { get; }
    void OpenConnection(string layerId, string layerName);
    void OpenConnection(string layerId, string layerName, string exactFullPath, bool isTransactional);
    void OpenConnection(LayerInfo layerInfo);
    void CloseConnection();
  }
}
