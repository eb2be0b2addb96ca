/*
 * Resolves the folder where this component keeps its data. It prefers a path written in a file
 * beside the assembly and otherwise uses a fixed location under the machine-wide application data
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Landanix.Plugin.Common;

namespace Landanix.Plugin.Configuration
{
    internal class LogFileSystemHelper
    {
        internal static string GetComponentDataPath()
        {
            string assemblyPath = Assembly.GetExecutingAssembly().Location;

            string assemblyFolder = Path.GetDirectoryName(assemblyPath);
                
            string fallBackPath = GetFallBackPath();

            // A null or nonexistent assembly folder makes Directory.Exists return false, so the
            // fallback is used.
            if (!Directory.Exists(assemblyFolder)) return fallBackPath;

            var dataPath = Path.Combine(assemblyFolder, StringConstants.ComponentDataPathFile);

            if (!File.Exists(dataPath)) return fallBackPath;
            var pathInFile = File.ReadLines(dataPath).FirstOrDefault();

            // Only the first line is read; an empty file or empty first line falls back, but a
            // whitespace-only line is returned as is.
            return string.IsNullOrEmpty(pathInFile) ? fallBackPath : pathInFile;
        }

        #region Private methods

        private static string GetFallBackPath()
        {
            var sharedPluginFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var axisFolder         = Path.Combine(sharedPluginFolder, StringConstants.AxisCompanyName);
            var applicationFolder  = Path.Combine(axisFolder, StringConstants.ApplicationName);
            return Path.Combine(applicationFolder, StringConstants.ComponentId);
        }

        #endregion
    }
}
