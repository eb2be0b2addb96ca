/*
 * Sets log4net's debug and fatal log file names, loads the log4net configuration, and returns
 * where App.config is expected beside the assembly.
 */
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using Landanix.Plugin.Common;

namespace Landanix.Plugin.Configuration
{
	internal class LoggingConfiguration
	{
		internal string Configure()
		{
			var bundlePath           = StringConstants.LogDataFilePath;
			GlobalContext.Properties["DebugLogFileName"] = bundlePath + StringConstants.DebugLog;
			GlobalContext.Properties["FatalLogFileName"] = bundlePath + StringConstants.FatalLog;
			// The global properties are set first so that file names in the configuration can
			// refer to them when it loads.
			XmlConfigurator.Configure();

			return GetConfigFilePath();
		}

		private static string GetConfigFilePath()
		{
			string assemblyPath = Assembly.GetExecutingAssembly().Location;

			string assemblyFolder = Path.GetDirectoryName(assemblyPath) ?? string.Empty;

			return Path.Combine(assemblyFolder, "App.config");
		}
	}
}
