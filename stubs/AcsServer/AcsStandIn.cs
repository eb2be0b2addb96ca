// Stand-in for the ACS server (the video management server) and for the destination server: one
// small HTTPS program, run once per role, answering the paths the plug-in uses (its StringConstants)
// from its own data file and keeping what it receives in an output folder. It is not the server: it
// has no cameras or video; a recording is served as a Matroska file written from the recording's
// start and end (H.264 track, 10 frames a second, a key frame each second). As the local server it
// checks the Basic key, holds long-polling sessions (events are handed to it on StandIn/Events) and
// answers the event-category requests on NATS; as the destination it checks the sign-in token.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Axis.Acs.ServiceApi.AsyncApi.Client;
using Axis.Acs.ServiceApi.Services.AcsServer;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.CreateEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.DeleteEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.GetEventCategoryRequest.V1;
using Axis.Acs.ServiceApi.Services.AcsServer.EventCategories.UpdateEventCategoryRequest.V1;
using Landanix.Plugin.Common;
using Landanix.Plugin.Common.JsonObjects;
using NATS.Client.Core;
using NEbml.Core;

namespace AcsServer;

/// <summary>
/// The data file: the server's name, language, key and contents. Times are UTC.
/// </summary>
public sealed class StandInData
{
    public bool Destination { get; set; }
    public string ServerName { get; set; }
    public string Language { get; set; } = "en-US";
    public string ApiVersion { get; set; } = "1.0";
    public string ApiKey { get; set; }
    public bool TelemetryAllowed { get; set; }
    /// <summary>
    /// The destination refuses uploaded files and bookmarks (503).
    /// </summary>
    public bool RefuseUploads { get; set; }
    public List<CameraInfo> Cameras { get; set; } = [];
    public List<RecordingData> Recordings { get; set; } = [];
    public List<BookmarkInfo> Bookmarks { get; set; } = [];
    public ScheduleList Schedules { get; set; } = new();
    public List<EventCategory> EventCategories { get; set; } = [];
}

public sealed class RecordingData
{
    public string Id { get; set; }
    public string CameraId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string Trigger { get; set; }
    public int QualityLevel { get; set; } = 1;
    public bool Ongoing { get; set; }
}

/// <summary>
/// A container on the destination and what was uploaded to it.
/// </summary>
public sealed class ContainerData
{
    public string UserId { get; set; }
    public string TriggerOn { get; set; }
    public string TriggerOff { get; set; }
    public string Status { get; set; }
    public string QualityLevel { get; set; }
    public List<Dictionary<string, string>> Files { get; set; } = [];
}

public static class AcsStandIn
{
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Arguments: --Data (the data file), --Output (a folder), --Certificate (where to write the
    /// server's certificate, PEM), --Nats (the broker, local role only) and --urls.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(builder.Configuration["Data"]!), Json)!;
        var output = Directory.CreateDirectory(builder.Configuration["Output"]!).FullName;
        var certificate = CreateCertificate(data.ServerName, builder.Configuration["Certificate"]);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var app = builder.Build();
        var state = new State(output);
        if (data.Destination)
        {
            MapDestination(app, data, state);
        }
        else
        {
            MapLocal(app, data, state);
            if (builder.Configuration["Nats"] is { } nats)
            {
                app.Lifetime.ApplicationStarted.Register(() => _ = AnswerEventCategoriesAsync(nats, data, state, app.Lifetime.ApplicationStopping));
            }
        }

        return app;
    }

    private static void MapLocal(WebApplication app, StandInData data, State state)
    {
        var key = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + data.ApiKey));
        app.Use((context, next) => context.Request.Headers.Authorization == key ? next(context) : Refuse(context, 401));

        app.MapGet(StringConstants.GetApiVersionUrl, () => Results.Json(data.ApiVersion));
        app.MapGet(StringConstants.GetServerNameUrl, () => Results.Json(data.ServerName));
        app.MapGet(StringConstants.GetServerLanguageUrl, () => Results.Json(data.Language));
        app.MapGet(StringConstants.GetScheduleListUrl, () => data.Schedules);
        app.MapGet(StringConstants.GetTelemetrySettingsUrl, () => new { MayShareAnonymousData = data.TelemetryAllowed });
        app.MapPost("Acs/Api/" + StringConstants.CameraListFacadeUrl, () => new Cameras { CameraList = data.Cameras });

        var pages = state.Load<List<WebPageData>>("webpages.json") ?? [];
        app.MapPost(StringConstants.WebPageFacade + "GetWebPageList", () => new WebPages { WebPageData = state.Locked(() => pages.ToList()) });
        app.MapPost(StringConstants.WebPageFacade + "AddWebPage", (AddWebPageRequest request) => state.Locked(() =>
        {
            pages.Add(new WebPageData { Key = request.AddWebPageData.Key, WebPageId = new WebPageId { Id = Guid.NewGuid().ToString() } });
            state.Save("webpages.json", pages);
            return true;
        }));
        app.MapPost(StringConstants.WebPageFacade + "RemoveWebPage", (RemoveWebPageRequest request) => state.Locked(() =>
        {
            var removed = pages.RemoveAll(p => p.WebPageId.Id == request.RemoveWebPageData.WebPageId.Id) > 0;
            state.Save("webpages.json", pages);
            return removed;
        }));

        foreach (var (path, file) in new[] { (StringConstants.AuditLogUrl, "audit.jsonl"), (StringConstants.SystemAlarmUrl, "alarms.jsonl"), (StringConstants.EventLogUrl, "events.jsonl"), (StringConstants.SendTelemetryUrl, "telemetry.jsonl") })
        {
            app.MapPost(path, async (HttpRequest request) => state.Append(file, await new StreamReader(request.Body).ReadToEndAsync()));
        }

        app.MapPost("Acs/Api/" + StringConstants.AcsEventsSessionUrl, () => new DeviceEventsSession { SessionId = state.OpenSession() });
        app.MapPost(StringConstants.GetEventsUrl, async (DeviceEventsSession session, CancellationToken ct) =>
            await state.WaitForEventsAsync(session.SessionId, TimeSpan.FromMilliseconds(session.TimeoutInMs), ct) is { } events
                ? Results.Json(events)
                : Results.Text($"ConcurrencyException: session {session.SessionId} is closed", statusCode: 500));
        app.MapPost("StandIn/Events", (List<Event> events) => state.Deliver(events));

        app.MapPost(StringConstants.GetRecordedMediaUrl, (RecordingsRequest request) => new
        {
            RecordingInfo = Find(data, request).Select(r => new RecordedMediaInfo
            {
                RecordingId = r.Id, CameraId = new CameraId { Id = r.CameraId }, QualityLevel = r.QualityLevel,
                StartTime = r.StartTime.ToString(TimeFormat), EndTime = r.EndTime.ToString(TimeFormat),
            })
        });
        app.MapPost(StringConstants.GetRecordingsUrl, (RecordingsRequest request) => new
        {
            RecordingInfo = Find(data, request).Select(r => new
            {
                SequenceId = new SequenceId { Id = r.Id }, CameraId = new CameraId { Id = r.CameraId }, RecordingTrigger = r.Trigger,
                StartTime = r.StartTime.ToString(TimeFormat), EndTime = r.EndTime.ToString(TimeFormat), IsOngoing = r.Ongoing, r.QualityLevel,
            })
        });
        app.MapGet(StringConstants.ExportRecordingUrl, (string cameraId, DateTime startTime, DateTime endTime) =>
            data.Recordings.Any(r => r.CameraId == cameraId && r.StartTime <= startTime.ToUniversalTime() && r.EndTime >= endTime.ToUniversalTime())
                ? Results.Bytes(Matroska(startTime.ToUniversalTime(), endTime.ToUniversalTime()), "video/x-matroska")
                : Results.NotFound());
        app.MapPost(StringConstants.GetBookmarksUrl, (BookmarksRequest request) => new BookmarksResponse
        {
            Bookmarks = data.Bookmarks.Where(b => request.CameraIds.Any(c => c.Id == b.CameraId.Id)).ToList()
        });
    }

    private static void MapDestination(WebApplication app, StandInData data, State state)
    {
        var tokens = new HashSet<string>();
        app.Use((context, next) =>
        {
            var headers = context.Request.Headers;
            if (context.Request.Path == "/" + StringConstants.RecordingAuthenticationUrl)
            {
                if (headers[StringConstants.AuthHeaderKey] != data.ApiKey)
                {
                    return Refuse(context, 401);
                }

                var token = Guid.NewGuid().ToString("N");
                state.Locked(() => tokens.Add(token));
                context.Response.Headers[StringConstants.AuthToken] = token;
                return Task.CompletedTask;
            }

            var given = Uri.UnescapeDataString(headers[StringConstants.AuthToken].ToString());
            return state.Locked(() => tokens.Contains(given)) ? next(context) : Refuse(context, 401);
        });

        string Header(HttpRequest request, string name) => Uri.UnescapeDataString(request.Headers[name].ToString());
        var cameras = state.Load<Dictionary<string, string>>("cameras.json") ?? [];
        var containers = state.Load<Dictionary<string, ContainerData>>("containers.json") ?? [];
        var bookmarks = state.Load<List<Dictionary<string, string>>>("bookmarks.json") ?? [];

        app.MapGet(StringConstants.BodyWornUrl + StringConstants.ReadEventCategories, () => data.EventCategories.Select(c => new RemoteEventCategory
        {
            Id = c.EventCategoryId.ToString(), Name = c.Name, Color = c.Color, KeepTimeInDays = c.KeepTime,
        }));
        app.MapPost(StringConstants.AddVirtualCamera + "{cameraId}", (string cameraId, HttpRequest request) => state.Locked(() =>
        {
            cameras[cameraId] = Header(request, StringConstants.VirtualCameraName);
            state.Save("cameras.json", cameras);
        }));
        app.MapPost(StringConstants.BodyWornUrl + "{containerId}", (string containerId, HttpRequest request) => state.Locked(() =>
        {
            var container = containers.GetValueOrDefault(containerId) ?? new ContainerData { UserId = Header(request, StringConstants.HeaderContainerUserId) };
            if (!containers.ContainsKey(containerId) && string.IsNullOrEmpty(container.UserId))
            {
                return Results.NotFound();
            }

            container.TriggerOn = request.Headers[StringConstants.HeaderContainerTriggerOnTime];
            container.TriggerOff = request.Headers[StringConstants.HeaderContainerTriggerOffTime];
            if (request.Headers.ContainsKey(StringConstants.HeaderContainerStatus))
            {
                container.Status = Header(request, StringConstants.HeaderContainerStatus);
                container.QualityLevel = Header(request, StringConstants.HeaderQualityLevel);
            }

            containers[containerId] = container;
            state.Save("containers.json", containers);
            return Results.Ok();
        }));
        app.MapPost(StringConstants.BodyWornUrl + "{containerId}/{fileName}", async (string containerId, string fileName, HttpRequest request) =>
        {
            if (data.RefuseUploads || !state.Locked(() => containers.ContainsKey(containerId)))
            {
                return Results.StatusCode(data.RefuseUploads ? 503 : 404);
            }

            var folder = Directory.CreateDirectory(Path.Combine(state.Output, "containers", containerId)).FullName;
            await using (var file = File.Create(Path.Combine(folder, Path.GetFileName(fileName))))
            {
                await request.Body.CopyToAsync(file);
            }

            return state.Locked(() =>
            {
                containers[containerId].Files.Add(new()
                {
                    ["Name"] = fileName, ["Type"] = Header(request, StringConstants.HeaderContainerType), ["Trigger"] = Header(request, StringConstants.HeaderRecordingTrigger),
                    ["StartTime"] = request.Headers[StringConstants.HeaderStartTimeIso], ["StopTime"] = request.Headers[StringConstants.HeaderStopTimeIso],
                });
                state.Save("containers.json", containers);
                return Results.Ok();
            });
        });
        app.MapPost(StringConstants.StoreAcsBookmark, (AcsBookmarkDto bookmark, HttpRequest request) => data.RefuseUploads ? Results.StatusCode(503) : state.Locked(() =>
        {
            bookmarks.Add(new() { ["CameraId"] = Header(request, StringConstants.HeaderContainerUserId), ["Name"] = bookmark.Name, ["Description"] = bookmark.Description, ["Time"] = bookmark.Time.ToString("o") });
            state.Save("bookmarks.json", bookmarks);
            return Results.Ok();
        }));
    }

    /// <summary>
    /// The recordings of the requested cameras that end inside the requested interval.
    /// </summary>
    private static IEnumerable<RecordingData> Find(StandInData data, RecordingsRequest request) =>
        data.Recordings.Where(r => request.CameraIds.Any(c => c.Id == r.CameraId) &&
                                   r.EndTime > request.Interval.StartTime.UtcDateTime && r.EndTime <= request.Interval.StopTime.UtcDateTime);

    private static async Task AnswerEventCategoriesAsync(string url, StandInData data, State state, CancellationToken ct)
    {
        await using var nats = new NatsConnection(new NatsOpts { Url = url });
        var categories = state.Load<List<EventCategory>>("eventcategories.json") ?? data.EventCategories;
        object Change(Action change)
        {
            state.Locked(change);
            state.Save("eventcategories.json", categories);
            return new ReplyStatus();
        }

        await Task.WhenAll(
            AnswerAsync<GetEventCategoriesRequestV1>(nats, _ => new GetEventCategoriesReplyV1 { EventCategories = state.Locked(() => categories.ToList()) }, ct),
            AnswerAsync<CreateEventCategoryRequestV1>(nats, r => new CreateEventCategoryReplyV1 { ReplyStatus = (ReplyStatus)Change(() => categories.Add(r)) }, ct),
            AnswerAsync<UpdateEventCategoryRequestV1>(nats, r => new UpdateEventCategoryReplyV1
            {
                ReplyStatus = (ReplyStatus)Change(() => categories[categories.FindIndex(c => c.EventCategoryId == r.EventCategoryId)] = r)
            }, ct),
            AnswerAsync<DeleteEventCategoryRequestV1>(nats, r => new DeleteEventCategoryReplyV1
            {
                ReplyStatus = (ReplyStatus)Change(() => categories.RemoveAll(c => c.EventCategoryId == r.EventCategoryId))
            }, ct));
    }

    private static async Task AnswerAsync<TRequest>(NatsConnection nats, Func<TRequest, object> answer, CancellationToken ct)
    {
        await foreach (var message in nats.SubscribeAsync<byte[]>(Subjects.For<IRecordingEventCategoryChannel, TRequest>(), cancellationToken: ct))
        {
            object reply;
            try
            {
                reply = answer(JsonSerializer.Deserialize<TRequest>(message.Data, Json)!);
            }
            catch (Exception e)
            {
                reply = new { ReplyStatus = new ReplyStatus { StatusCode = 1, StatusMessage = e.Message } };
            }

            await message.ReplyAsync(JsonSerializer.SerializeToUtf8Bytes(reply), cancellationToken: ct);
        }
    }

    private static Task Refuse(HttpContext context, int status)
    {
        context.Response.StatusCode = status;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A self-signed certificate whose subject alternative name is 127.0.0.1; its public part is
    /// written to path, where the plug-in reads the server's certificate.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string name, string path)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        alternativeNames.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(alternativeNames.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        if (!string.IsNullOrEmpty(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, created.ExportCertificatePem());
        }

        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// A Matroska file of the interval: H.264 track 1, a cluster a second, a frame every 100 ms,
    /// the first frame of each cluster a key frame, DateUTC the interval's start.
    /// </summary>
    public static byte[] Matroska(DateTime start, DateTime end)
    {
        static VInt Id(ulong encoded) => VInt.FromEncoded(encoded);
        var stream = new MemoryStream();
        var writer = new EbmlWriter(stream);
        using (var header = writer.StartMasterElement(Id(0x1A45DFA3)))
        {
            header.WriteAscii(Id(0x4282), "matroska");
        }

        using (var segment = writer.StartMasterElement(Id(0x18538067)))
        {
            using (var info = segment.StartMasterElement(Id(0x1549A966)))
            {
                info.Write(Id(0x2AD7B1), 1_000_000UL);
                info.Write(Id(0x4461), start);
            }

            using (var tracks = segment.StartMasterElement(Id(0x1654AE6B)))
            using (var track = tracks.StartMasterElement(Id(0xAE)))
            {
                track.Write(Id(0xD7), 1UL);
                track.Write(Id(0x83), 1UL);
                track.WriteAscii(Id(0x86), "V_MPEG4/ISO/AVC");
            }

            var milliseconds = (long)(end - start).TotalMilliseconds;
            for (long second = 0; second * 1000 < milliseconds; second++)
            {
                using var cluster = segment.StartMasterElement(Id(0x1F43B675));
                cluster.Write(Id(0xE7), (ulong)(second * 1000));
                for (var frame = 0; frame < 10 && second * 1000 + frame * 100 < milliseconds; frame++)
                {
                    var relative = (short)(frame * 100);
                    cluster.Write(Id(0xA3), [0x81, (byte)(relative >> 8), (byte)relative, frame == 0 ? (byte)0x80 : (byte)0, 0, 0, 0, 1]);
                }
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// What the stand-in keeps: files in the output folder, long-polling sessions in memory.
    /// </summary>
    private sealed class State(string output)
    {
        private readonly object gate = new();
        private readonly Dictionary<string, List<Event>> sessions = [];

        public string Output => output;

        public T Locked<T>(Func<T> action)
        {
            lock (gate) return action();
        }

        public void Locked(Action action)
        {
            lock (gate) action();
        }

        public T Load<T>(string name) =>
            File.Exists(Path.Combine(output, name)) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(output, name)), Json) : default;

        public void Save(string name, object value) => Locked(() => File.WriteAllText(Path.Combine(output, name), JsonSerializer.Serialize(value, Json)));

        public void Append(string name, string line) => Locked(() => File.AppendAllText(Path.Combine(output, name), line.ReplaceLineEndings(" ") + "\n"));

        public string OpenSession() => Locked(() =>
        {
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = [];
            Save("sessions.json", sessions.Keys);
            return id;
        });

        public void Deliver(List<Event> events) => Locked(() =>
        {
            foreach (var queue in sessions.Values) queue.AddRange(events);
        });

        /// <summary>
        /// The session's events once there are any or the timeout has passed; null for an unknown
        /// session.
        /// </summary>
        public async Task<List<Event>> WaitForEventsAsync(string sessionId, TimeSpan timeout, CancellationToken ct)
        {
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                var events = Locked(() =>
                {
                    if (sessionId == null || !sessions.TryGetValue(sessionId, out var queue)) return null;
                    var taken = queue.ToList();
                    queue.Clear();
                    return taken;
                });
                if (events == null || events.Count > 0 || DateTime.UtcNow >= until) return events;
                await Task.Delay(100, ct);
            }
        }
    }
}
