/*
 * Describes one importable format: its item type, display name, file-name filter and format label,
 * plus a factory for the matching SourceAdapter. SupportsOpening tests a path against a
 * case-insensitive regex built once from the filter. Open creates a fresh adapter through the
 * factory and opens it before returning it.
 */
using Catalog.Model;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Catalog.Importer
{
    [DebuggerDisplay("{Name} - {Type}")]
    public class SourceAdapterDefinition
    {
        public string Filter { get; protected set; }
        public string Name { get; protected set; }
        public SpatialItemType Type { get; private set; }
        private Regex FilterRegex { get;  set;}
        private Func<SourceAdapter> CreateAdapter { get; set; }

        public SourceAdapterDefinition(SpatialItemType type, string name, string filter, Func<SourceAdapter> adapterCreator) : this(type, name, filter, adapterCreator, null)
        {
        }

        public SourceAdapterDefinition(SpatialItemType type, string name, string filter, Func<SourceAdapter> adapterCreator, string format)
        {
            Type = type;
            Name = name;
            Filter = filter;
            if (string.IsNullOrEmpty(format))
            {
                // Without an explicit format, the label is the filter with each "*." removed:
                // *.tif;*.tiff becomes tif;tiff.
                Format = filter.Replace("*.", string.Empty);
            }
            else
            {
                Format = format;
            }

            // The wildcard filter becomes a regex: the dot is made literal, * becomes .*, ?
            // becomes ., and ; separates alternatives anchored at the end. Example: *.tif;*.tiff
            // becomes .*[.]tif$|^.*[.]tiff$, which matches maps/area.TIF.
            FilterRegex = new Regex(Filter.Replace(".", "[.]").Replace("*", ".*").Replace("?", ".").Replace(";", "$|^") + "$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            CreateAdapter = adapterCreator;
        }

        /// <summary>
        /// Each call builds a new adapter; forPublish is passed straight to SourceAdapter.Open.
        /// </summary>
        public SourceAdapter Open(string path, bool forPublish = false)
        {
            var result = this.CreateAdapter.Invoke();
            result.Open(path, forPublish);
            return result;
        }

        public virtual bool SupportsOpening(string path)
        {
            return FilterRegex.IsMatch(path);
        }

        public virtual string Format { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
