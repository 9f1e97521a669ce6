/*
 * Definition for a raster adapter backed by a TerraBuilder plug; it stores the plug name so that
 * Format can be refined when the base reports the wildcard format.
 */
using System;
using Catalog.Model;

namespace Catalog.Importer
{
    internal sealed class TerraBuilderSourceAdapterDefinition : SourceAdapterDefinition
    {
        public string PlugName { get; private set; }
    
        public TerraBuilderSourceAdapterDefinition(string plugName, 
            SpatialItemType type, 
            string description, 
            string filter, 
            Func<SourceAdapter> adapterCreator)
        :base(type, description, filter, adapterCreator)
        {
            PlugName = plugName;
        }

        public override string Format
        {
            get
            {
                // When the base format is *, a plug name containing gdlplg.rct yields cib and any
                // other name yields raw; otherwise the base value passes through.
                if (base.Format == "*")
                {
                    if (PlugName.Contains("gdlplg.rct"))
                    {
                        return "cib";
                    }

                    return "raw";
                }
                return base.Format;
            }
        }
    }
}
