// Stand-in for the 3DML engine's metadata reader (the engine is not rebuilt here): it reads no
// 3DML, 3DMP or mesh file and answers no keys, so ThreeDMLSourceAdapter keeps its base values.
using System.Collections.Generic;

namespace Catalog4
{
    /// <summary>
    /// Reads the metadata of a 3DML project file (keys such as Projection and Guid).
    /// </summary>
    internal class CommandHandler3DML : ICommandHandler
    {
        private readonly string _path;

        public CommandHandler3DML(string path)
        {
            _path = path;
        }

        public Dictionary<string, string> Execute()
        {
            return new Dictionary<string, string>();
        }
    }
}
