/*
 * Declares the configuration contract: reading the first stored config, adding and updating
 * configs, setting the backup flag, reading schedules, verifying a config file, and taking the
 * user token from request headers. Subscribers can attach to an event carrying plain EventArgs.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Connections;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Properties;
using Landanix.Plugin.Repositories;

namespace Landanix.Plugin.Configuration;

public interface IApplicationConfigService
{
    event EventHandler<EventArgs> ValidConfigurationSetEvent;

    Task<Config> GetFirstConfigAsync();

    void SetUserToken(IHeaderDictionary headers);
    
    Task<bool> AddConfigAsync(Config config);
    Task<bool> UpdateConfigAsync(Config config);
    /// <summary>
    /// The @ prefix lets the C# keyword checked serve as the parameter name.
    /// </summary>
    Task<bool> UpdateBackupEnabledAsync(bool @checked);

    Task<ScheduleList> GetSchedulesListAsync();

    Task<bool> TryVerifyAndAuthenticateConfigFileAsync(ConfigFile configFile);
}
