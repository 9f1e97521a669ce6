// Stand-in of the 3DML engine (not rebuilt here): the engine that reads 3DML projects out of a
// database is not part of this build, so this repository finds no project there: no projects,
// no feature layers, no meshes.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ThreeDML.Db
{
    public class Project3DMLRepository
    {
        public Project3DMLRepository(DbDriver driver)
        {
            Driver = driver;
        }

        public DbDriver Driver { get; private set; }

        public Project3DML GetProject(long id)
        {
            return null;
        }

        public IEnumerable<Project3DML> GetProjects()
        {
            return new List<Project3DML>();
        }

        public IList<Project3DMLFeatureLayer> GetProjectFeatureLayers(long projectId)
        {
            return new List<Project3DMLFeatureLayer>();
        }

        public Task<byte[]> GetMesh(Project3DML project, long id)
        {
            return Task.FromResult<byte[]>(null);
        }

        public Task<byte[]> GetMeshIndex(Project3DML project, long id)
        {
            return Task.FromResult<byte[]>(null);
        }
    }
}
