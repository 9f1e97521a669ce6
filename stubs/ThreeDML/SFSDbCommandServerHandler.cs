// Stand-in of the 3DML engine (not rebuilt here): the handler that answers 3DML data commands
// for a project. Without the engine there is no project data, so it answers no bytes.
namespace ThreeDML.Db.SFS
{
    public class SFSDbCommandServerHandler
    {
        public SFSDbCommandServerHandler(DbDriver driver, Project3DML project)
        {
            Driver = driver;
            Project = project;
        }

        public DbDriver Driver { get; private set; }

        public Project3DML Project { get; private set; }

        public byte[] GetServerResponse(string command, string param)
        {
            return new byte[0];
        }
    }
}
