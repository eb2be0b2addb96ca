/*
 * Declares a single cancellable check of the ACS API version that reports its outcome as a bool,
 * nested inside ACS configuration regions.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Events.Model;

namespace Landanix.Plugin.Common;

public interface IServiceHelper
{
    #region ACS Configuration

    #region ACS

    Task<bool> GetAcsApiVersionAsync(CancellationToken ct);

    #endregion
    
    #endregion
}
