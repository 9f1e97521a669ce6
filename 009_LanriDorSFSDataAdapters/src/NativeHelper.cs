/*
 * Prepares the process for the native GDAL libraries. GdalLayer's static constructor calls
 * RegisterNativeDirectory first and RegisterGDAL second. The first prepends the current directory
 * to the process PATH. The second registers the OGR drivers, creates a Projection and touches a
 * helper field.
 */
using System.Diagnostics.CodeAnalysis;
using IxvaTo.Common.Localization;
using OGR = OSGeo.OGR;
using System;
using System.IO;
namespace LanriDor.SFSDataAdapters
{
  public class NativeHelper
  {
		private static bool NativeDirectoryRegistered { get; set; }
		public static string NativeDirectory
		{
			get { return Path.Combine(Environment.CurrentDirectory ?? ""); }
		}

		public static void RegisterNativeDirectory()
		{
			// The flag keeps the directory from being prepended again on later calls.
			if (NativeDirectoryRegistered) return;
			string path = Environment.GetEnvironmentVariable("PATH");
			path = NativeDirectory + ";" + path;
			Environment.SetEnvironmentVariable("PATH", path, EnvironmentVariableTarget.Process);
			NativeDirectoryRegistered = true;
		}

		static private ThreeDML.FeatureLayer.SWIGStringHelper _initHelper;

		volatile static bool _gdalInitialized = false;
		readonly static object _gdalInitLock = new object();
		public static void RegisterGDAL()
		{
			// The volatile flag gives a lock-free fast path. The second check inside the lock
			// stops threads that waited from repeating the setup.
			if (_gdalInitialized)
				return;
			lock (_gdalInitLock)
			{
				if (_gdalInitialized)
					return;
				// Register drivers
				try
				{
					// Drivers are registered only when none are loaded. Exceptions are swallowed,
					// and the flag is still set afterward.
					if (OSGeo.OGR.Ogr.GetDriverCount() == 0)
						OSGeo.OGR.Ogr.RegisterAll();
				}
				catch (Exception) { }

        // initialize projection
        var projection = new UIBase.Projection(4326, false);

          // Force the SWIGStringHelper class to initialize
          // (used to avoid a known bug with SWIG strings and UTF8 encoding)

				ThreeDML.FeatureLayer.SWIGStringHelper nothing = _initHelper;
				_gdalInitialized = true;
			}
		}
	}
}
