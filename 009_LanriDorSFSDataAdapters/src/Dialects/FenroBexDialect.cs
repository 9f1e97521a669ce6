/*
 * An Oracle dialect whose attributes come back as one XML fragment, extracted from an ATTRIBUTES
 * column by an XPath that unions the matching FieldsData children.
 */
using System.Data.Common;

using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OSGeo.OGR;

namespace LanriDor.SFSDataAdapters.Dialects
{
    public class FenroBexDialect : OracleDialect
    {
        public FenroBexDialect(TableInformation tInfo) : base(tInfo)
        {
        }

        public override string SelectAttributesClause()
        {
            if (TInfo.Attributes.Count == 0)
                return ", NULL as attributes";
            // e.g. attributes a and b give , extract(ATTRIBUTES,'//FieldsData/a | //FieldsData/b')
            // as attributes; with no attributes, NULL keeps the same alias.
            return ", extract(ATTRIBUTES,'//FieldsData/" + string.Join(" | //FieldsData/", TInfo.Attributes.ConvertAll<string>(delegate (LayerAttribute a) { return a.Name; }).ToArray()) + "')  as attributes";
        }
    }
}
