/*
 * Builds an HTML fragment listing cameras and database storage details, writes it to the path
 * named by an environment variable, and returns a process exit code. Services come from one async
 * scope created on the host, which lives until the method returns. The page is assembled in a
 * single StringBuilder: first a camera table filled from the repository, then a storage table
 * based on the database file's size. The output file is created only after both tables are built.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Landanix.Plugin.Common;
using Landanix.Plugin.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Landanix.Plugin.Configuration
{
    /// <summary>
    /// Modifies the static getconfig HTML view page.
    /// </summary>
    public static class GenerateConfigurationSheetHtml
    {
        /// <summary>
        /// Generates the base HTML page displayed on the Get Config page.
        /// </summary>
        public static async Task<int> GenerateHtmlAsync(IHost host, CancellationToken ct)
        {
            string? filePath = Environment.GetEnvironmentVariable(StringConstants.ConfigSheetFilePathEnvironmentVariable);
            // Without a target path nothing is written, and 1 is returned instead of 0.
            if (filePath == null)
            {
                return 1;
            }

            await using var scope = host.Services.CreateAsyncScope();
            var serviceProvider = scope.ServiceProvider;

            // Runs within the same scope before the camera repository is queried.
            await AcsScriptsHelper.AssignAcsIpAddressAsync(serviceProvider, ct);

            var cameraRepository = serviceProvider.GetRequiredService<ICamerasRepository>();
            var cameras          = await cameraRepository.GetCamerasAsync();

            var html = new StringBuilder();
            html.AppendLine("<div>");
            html.AppendLine("<h2>Cameras</h2>");
            html.Append("    <table><tbody>");
            html.Append("      <tr>");
            html.Append("        <th align=\"left\">Camera Name</th>");
            html.Append("        <th align=\"left\">Camera Id</th>");
            html.Append("        <th align=\"left\">Latest backup time</th>");
            html.Append("      </tr>");
            foreach (var camera in cameras)
            {
                html.Append("   <tr>");
                html.Append("     <td>" + WebUtility.HtmlEncode(camera.Name) + "</td>");
                // Only the part before the first underscore is shown, so "cam7_main" displays as
                // "cam7"; an ID with no underscore is shown whole.
                html.Append("     <td>" + WebUtility.HtmlEncode(camera.CameraId.Split("_")[0]) + "</td>");
                html.Append("     <td>" + camera.PreviousBackupTime.ToLocalTime() + "</td>");
                html.Append("   </tr>");
            }

            html.Append("    </tbody></table>");
            html.Append("</div>");
            // FileInfo.Length throws if the database file is missing, and the exception escapes
            // before the output file is created.
            long dataFileSize     = new FileInfo(StringConstants.DatabaseDataFilePath).Length;
            // Divides by 1000, not 1024, and rounds to two places, so 1536 bytes shows as 1.54 KB.
            var  roundedDataSizeK = Math.Round(Convert.ToDouble(dataFileSize) / 1000, 2);
            html.AppendLine("<div>");
            html.Append("    <h2>Storage</h2>");
            html.Append("    <table>");
            html.Append("      <tbody><tr>");
            html.Append("        <td>Database location</td>");
            html.Append("        <td>" + StringConstants.DatabaseDataFilePath + "</td>");
            html.Append("      </tr>");
            html.Append("      <tr>");
            html.Append("        <td>Database size</td>");
            html.Append("        <td>" + roundedDataSizeK + " KB</td>");
            html.Append("      </tr>");
            html.Append("    </tbody></table>");
            html.Append("</div>");

            // CreateText overwrites any existing file at the path, and exit code 0 is set only
            // after the write.
            await using (var sw = File.CreateText(filePath))
            {
                await sw.WriteAsync(html.ToString());
                Environment.ExitCode = 0;
                return Environment.ExitCode;
            }
        }
    }
}
