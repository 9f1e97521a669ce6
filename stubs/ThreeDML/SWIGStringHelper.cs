// Stand-in of the 3DML engine (not rebuilt here): its string marshalling helper, which has
// nothing to set up in this build.
namespace ThreeDML.FeatureLayer
{
    public class SWIGStringHelper
    {
    }
}
