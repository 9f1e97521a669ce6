// Stand-in of the SMPT raster engine (not rebuilt here): the native reader of SMPT tile packages
// is not part of this build, so a tile read from one comes back empty.
namespace Catalog.Tools
{
    public static class SMPTTool
    {
        /// <summary>The encoded image of tile (x, y) at a level of an SMPT file: none here.</summary>
        public static byte[] ReadSmpt(string fullPath, int level, int x, int y)
        {
            return new byte[0];
        }
    }
}
