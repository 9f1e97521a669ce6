/*
 * Prepares the process for native libraries by putting the running assembly's directory at the
 * front of PATH, once per process. It also passes GDAL initialisation on to the SFS data adapters
 * helper.
 */
using System;
using ThreeDML.FeatureLayer;
using System.Runtime.InteropServices.ComTypes;
using System.Reflection;
using System.IO;

namespace Catalog.Adapter
{
    public class NativeHelper
    {

        // Cache argument
        private static SWIGStringHelper _initHelper;

        /// <summary>
        /// Stops repeat calls from prepending the same directory again.
        /// </summary>
        private static bool NativeDirectoryRegistered { get; set; }

        public static string NativeDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);             
            }
        }

        public static void RegisterNativeDirectory()
        {
			if (NativeDirectoryRegistered)
				return;
			
            string szPath = Environment.GetEnvironmentVariable("PATH");        

            // Prepending makes this directory searched before existing PATH entries; only the
            // current process environment changes.
            szPath = NativeDirectory + ";" + szPath;
            Environment.SetEnvironmentVariable("PATH", szPath, EnvironmentVariableTarget.Process);

            NativeDirectoryRegistered = true;
        }
        
        /// <summary>
        /// Force GDAL init
        /// </summary>
        public static void RegisterGDAL()
        {
            LanriDor.SFSDataAdapters.NativeHelper.RegisterGDAL();
        }
    }
}
