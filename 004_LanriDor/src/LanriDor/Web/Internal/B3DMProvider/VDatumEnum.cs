namespace LanriDor.Web.Internal.B3DMProvider
{
    /// <summary>
    /// How heights are handled when 3D tiles are made: copied as they are or converted to the target vertical datum; parsed from "vdatum", case ignored.
    /// </summary>
    public enum VDatumEnum
    {
        COPY_Z,
        CONVERT_Z
    }
}
