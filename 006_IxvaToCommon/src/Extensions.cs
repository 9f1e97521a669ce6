/*
 * Serves static files from a physical folder, with a case-insensitive fallback on non-Windows
 * systems, and turns a pipe-separated extension setting into a list. ExtendedPhysicalFileProvider
 * wraps a PhysicalFileProvider. GetFileInfo tries the exact path first and only then scans the
 * target folder for a file name that differs in case. Directory listings and change tokens pass
 * straight through with exact-case behaviour.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using IxvaTo.Common;


namespace IxvaTo.Common
{
    //NET6.0's static files support didn't work right with exact-match properties, so serve files manually until this is improved
    public class StaticFilesOptions
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public List<string> AllowedExtensionsList
        {
            get
            {
                // The list is built on the first read and cached, so changing AllowedExtensions
                // afterwards does not change it. Example: ".js|css|.png||." yields ".js" and
                // ".png", because each kept entry must be a dot followed by at least one
                // character.
                if (m_AllowedExtensionsList != null) return m_AllowedExtensionsList;
                m_AllowedExtensionsList = new List<string>();
                if (AllowedExtensions != null)
                {
                    m_AllowedExtensionsList = AllowedExtensions
                        .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(x => Regex.IsMatch(x, @"^\..+$"))
                        .ToList();
                }
                return m_AllowedExtensionsList;
            }
        }
        private List<string> m_AllowedExtensionsList;

        public string AllowedExtensions { get; set; } = "";
    }

    /// <summary>
    /// https://stackoverflow.com/questions/2875902/case-insensitive-urls-in-asp-net-core
    /// </summary>
    public class ExtendedPhysicalFileProvider : IFileProvider
    {
        private readonly string _root;
        private readonly PhysicalFileProvider _inner;

        public ExtendedPhysicalFileProvider(string root)
        {
            _root = root;
            _inner = new PhysicalFileProvider(root);
        }

        public IDirectoryContents GetDirectoryContents(string subpath)
            => _inner.GetDirectoryContents(subpath);

        public IFileInfo GetFileInfo(string subpath)
        {
            // First try the exact path (fast)
            var primary = _inner.GetFileInfo(subpath);
            if (primary.Exists) return primary;

            //Windows lookups are already case-insensitive, so there is nothing more to try
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new NotFoundFileInfo(subpath);   

            // On Linux Check case-insensitive match
            var fullPath = Path.Combine(_root, subpath.TrimStart(Path.DirectorySeparatorChar, '/'));
            // The subpath's leading separators were trimmed above so that Path.Combine keeps _root
            // instead of treating the subpath as rooted and dropping _root.
            var dir = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);

            if (dir == null || fileName == null || !Directory.Exists(dir))
                return new NotFoundFileInfo(subpath);

            // Only the last segment is matched without case, and the folder must exist with its
            // exact case. So "img/LOGO.png" finds "img/logo.png", but "IMG/logo.png" does not. The
            // first match in enumeration order wins.
            var match = Directory
                .EnumerateFiles(dir)
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));

            // The match goes back through _inner as a path relative to _root, so the returned file
            // info comes from PhysicalFileProvider just like an exact hit.
            return match == null
                ? new NotFoundFileInfo(subpath)
                : _inner.GetFileInfo(Path.GetRelativePath(_root, match));
        }

        public IChangeToken Watch(string filter)
            => _inner.Watch(filter);
    }
}
