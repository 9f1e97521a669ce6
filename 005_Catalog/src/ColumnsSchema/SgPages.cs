/*
 * Identifies the application pages, from Sites through SystemOperationsReports.
 */
namespace Catalog.ColumnsSchema
{
    public  enum SgPages
    {
        Sites,
        Layers,
        Users,
        Datasources,
        Groups,
        Reports,
        SystemOperationsReports,
    }
}
