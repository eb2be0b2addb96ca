/*
 * Declares a disposable long-polling service that is started in the background with a cancellation
 * token. It raises typed events for telemetry, server language and schedule changes. Callers can
 * hand it events to send, read the latest events directly, or await them wrapped in
 * LongPollingResponseEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using Landanix.Plugin.Configuration;
using Landanix.Plugin.Events.Model;
using Landanix.Plugin.EventCategories;
using Landanix.Plugin.Logging;
using Landanix.Plugin.Telemetry;

namespace Landanix.Plugin.Events;

public interface ILongPollingService : IDisposable
{
    event EventHandler<TelemetryChangedEventArgs> TelemetryChangedEvent;
    event EventHandler<ServerLanguageChangeEventArgs> ServerLanguageChangedEvent;
    event EventHandler<ScheduleChangeEventArgs> ScheduleChangedEvent;

    Task StartInBackgroundAsync(CancellationToken ct);
    
    void SendEvents(IList<Common.JsonObjects.Event> eventList);

    IList<Common.JsonObjects.Event> GetLatestEvent();

    Task<LongPollingResponseEventArgs> WaitForLatestEventsAsync();
}
