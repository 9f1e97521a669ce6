/*
 * Pairs a list of report rows with a summary of counts and totals.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace Catalog.StatisticsAPI
{
    public class StatisticsResult
    {
        public List<StatisticOutputRow> DataRows { get; set; }        
        public StatisticsSummaryResult Summary { get; set; }
    }
}
