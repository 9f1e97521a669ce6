// Stand-in of the 3DML engine (not rebuilt here): the column names of a 3DML feature table.
namespace ThreeDML
{
    public static class Feature
    {
        public const string FID_COLUMN = "FID";
        public const string GEOMETRY_COLUMN = "Geometry";
    }
}
