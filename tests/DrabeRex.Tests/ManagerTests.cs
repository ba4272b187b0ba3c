/*
 * Exercises TelemetryManager over a temporary folder. Each manager is built by Parts and sends
 * either to a RunningServer on a local port or to a FixedCodeEndpoint that answers every call with
 * one status code. The tests cover how the telemetry uuid is chosen and written back to the
 * registered user, Retry-After and flow-id blocking, debug upload scheduling, what an upload
 * leaves in the store, and how HTTP codes map to TelemetrySendStatus. The flow-id threshold is
 * static, so a test that lowers it restores it in finally.
 */
using System;
using DrabeRex.Model.Telemetry.Local;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Enums;
using DrabeRex.Model.Telemetry.Remote;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Helper;
using PrinoTia.Model.Models;
using Xunit;

namespace DrabeRex.Tests
{
    /// <summary>
    /// TelemetryManager with the real local and remote services and endpoints, where the facade
    /// cannot set a case up.
    /// </summary>
    public sealed class ManagerTests
    {
        /// <summary>
        /// Stamps each point with Parts.App's id and version, so events match the manager's app and
        /// fall into one group; the action alone tells the server log lines apart.
        /// </summary>
        private static TelemetryEventDataPoint Point(string action) =>
            new(TelemetryType.Event, "manager", action, Parts.App.AppId, eventDate: DateTime.Now,
                appVersion: Parts.App.VersionString);

        [Fact]
        public void UserId_IsTheRegisteredUsersUuid()
        {
            using TempFolder folder = new();
            using RunningServer server = new();
            Parts parts = new(folder.Path);
            string userId = Guid.NewGuid().ToString();
            // The user is registered with a valid uuid before the manager exists, because the
            // manager resolves its uuid when it is constructed; the uuid check below confirms it
            // adopted this one.
            parts.Registration.SetLocalUser(new User { IxnoTec = userId });

            Assert.Equal(TelemetrySendStatus.Ok, parts.Manager(server.Host).SendTelemetryDataPoint(Point("user")));

            Assert.Equal(userId, parts.Local.GetUuid());
            // The server log line carries the uuid the manager sent, so the registered id went all
            // the way to the server and not only into the local store.
            Assert.Contains($"action=user, label=, value=, user={userId}", server.Log);
        }

        [Fact]
        public void UserId_NewOneIsWrittenBackOnlyToARegisteredUser_AndAStoredOneIsKept()
        {
            using TempFolder noUuid = new();
            Parts parts = new(noUuid.Path);
            // An id that fails TelemetryHelper.IsUuid is replaced: the manager generates a uuid,
            // stores it, and overwrites the user's IxnoTec with it.
            parts.Registration.SetLocalUser(new User { IxnoTec = "not-a-uuid" });
            // Constructing the manager is enough to resolve the uuid; no send is needed, so the
            // instance is discarded.
            _ = parts.Manager(new FixedCodeEndpoint(201));
            Assert.True(TelemetryHelper.IsUuid(parts.Local.GetUuid()));
            Assert.Equal(parts.Local.GetUuid(), parts.Registration.GetLocalUser()!.IxnoTec);

            using TempFolder noUser = new();
            parts = new Parts(noUser.Path);
            _ = parts.Manager(new FixedCodeEndpoint(201));
            Assert.True(TelemetryHelper.IsUuid(parts.Local.GetUuid()));
            // With no registered user the new uuid is only stored locally; no user record is
            // created.
            Assert.Null(parts.Registration.GetLocalUser());

            // The store now holds a uuid, so a newly registered user's valid uuid does not replace
            // it: a stored uuid takes precedence over the registration.
            string stored = parts.Local.GetUuid()!;
            parts.Registration.SetLocalUser(new User { IxnoTec = Guid.NewGuid().ToString() });
            _ = parts.Manager(new FixedCodeEndpoint(201));
            Assert.Equal(stored, parts.Local.GetUuid());
        }

        [Fact]
        public void ServerRetryAfter_IsKeptAndHonouredWithoutACall()
        {
            using TempFolder folder = new();
            using RunningServer server = new(requestsPerMinute: 0);
            Parts parts = new(folder.Path);
            var manager = parts.Manager(server.Host);

            Assert.Equal(TelemetrySendStatus.TooManyRequests, manager.SendTelemetryDataPoint(Point("first")));
            // The 429 answer left a Retry-After time in the local store.
            Assert.True(parts.Local.TelemetryCallBlockedByRetryAfterHeader());
            // The second send is answered from that stored time; the single "refused 429" line in
            // the log proves it never reached the server.
            Assert.Equal(TelemetrySendStatus.TooManyRequests, manager.SendTelemetryDataPoint(Point("second")));

            Assert.Single(server.Log.Split('\n'), x => x.StartsWith("refused 429"));
        }

        [Fact]
        public void FlowId_BlocksAnInstallOverTheThreshold_BeforeRetryAfter()
        {
            using TempFolder folder = new();
            // The store is written with flow id 60 before Parts creates its service, so the
            // manager reads 60 from it.
            new LocalTelemetryEndpoint(folder.Path).Write(new LocalTelemetryContainer(60));
            Parts parts = new(folder.Path);
            var manager = parts.Manager(new FixedCodeEndpoint(201), flowIdThreshold: 59);
            try
            {
                // An active Retry-After time is set so the test can show that the flow-id check
                // wins over it: the status is BlockedByFlowId, not TooManyRequests.
                parts.Local.SetRetryAfterDateTime(DateTime.Now.AddHours(1));
                Assert.Equal(TelemetrySendStatus.BlockedByFlowId, manager.SendTelemetryDataPoint(Point("blocked")));
                parts.Local.AddTelemetryData(Point("queued"));
                // Queued uploads are blocked by the same check as single sends.
                Assert.Equal(TelemetrySendStatus.BlockedByFlowId, manager.SendLocalTelemetry(true));

                // At threshold 60 the same flow id passes, so blocking needs the flow id to exceed
                // the threshold (60 > 59). The Retry-After check then answers TooManyRequests
                // without calling the endpoint, which would have returned 201.
                manager.SetFlowIdThreshold(60);
                Assert.Equal(TelemetrySendStatus.TooManyRequests, manager.SendTelemetryDataPoint(Point("throttled")));
                // The accepted range is 0 to 100; 101 and -1 both throw.
                Assert.Throws<ArgumentOutOfRangeException>(() => manager.SetFlowIdThreshold(101));
                Assert.Throws<ArgumentOutOfRangeException>(() => manager.SetFlowIdThreshold(-1));
            }
            finally
            {
                // The threshold is static: leave it open for every other manager.
                manager.SetFlowIdThreshold(100);
            }
        }

        [Fact]
        public void DebugManager_MovesNextUploadThirtySecondsOn()
        {
            using TempFolder folder = new();
            Parts parts = new(folder.Path);
            var manager = parts.Manager(new FixedCodeEndpoint(201), isDebug: true);
            manager.AddLocalTelemetryDataPoint(Point("debug"));

            // In debug mode the next upload is set about 30 seconds ahead; the 20 to 31 second
            // window allows for clock time taken by the test.
            Assert.Equal(TelemetrySendStatus.Ok, manager.SendLocalTelemetry(true));

            DateTime next = parts.Local.GetTelemetryContainer()!.NextLocalUploadDateTime;
            Assert.InRange(next, DateTime.Now.AddSeconds(20), DateTime.Now.AddSeconds(31));
        }

        /// <summary>
        /// A 500 clears the queued group just like a 201, while a 403 keeps it for a later try.
        /// </summary>
        [Theory]
        [InlineData(201, 0)]
        [InlineData(500, 0)]
        [InlineData(403, 1)]
        public void Upload_ClearsStoreOnOkAnd500_KeepsItOtherwise(int code, int groupsLeft)
        {
            using TempFolder folder = new();
            Parts parts = new(folder.Path);
            var manager = parts.Manager(new FixedCodeEndpoint(code));
            manager.AddLocalTelemetryDataPoint(Point("upload"));

            _ = manager.SendLocalTelemetry(true);

            Assert.Equal(groupsLeft, manager.GetTelemetryEntryCount());
            // Every one of these codes sets a next upload time, so a second upload straight after
            // would be blocked.
            Assert.True(parts.Local.TelemetryCallBlockedByNextUploadDateTime());
        }

        [Theory]
        [InlineData(201, TelemetrySendStatus.Ok)]
        [InlineData(400, TelemetrySendStatus.InvalidInformation)]
        [InlineData(403, TelemetrySendStatus.InvalidAccess)]
        [InlineData(429, TelemetrySendStatus.TooManyRequests)]
        [InlineData(500, TelemetrySendStatus.InternalServerError)]
        [InlineData(503, TelemetrySendStatus.ServerMaintenance)]
        [InlineData(404, TelemetrySendStatus.GeneralServerError)]
        public void ServerAnswer_MapsToStatus(int code, TelemetrySendStatus status)
        {
            RemoteTelemetryService service = new(new FixedCodeEndpoint(code), null!);

            Assert.Equal(status, service.SendSingleTelemetry(Point("mapped")).TelemetrySendStatus);
        }

        /// <summary>
        /// A body that is not a JSON object, such as HTML or a JSON array, must not hide the status
        /// code.
        /// </summary>
        [Theory]
        [InlineData(503, "<html><body>Down for maintenance</body></html>", TelemetrySendStatus.ServerMaintenance)]
        [InlineData(500, "[]", TelemetrySendStatus.InternalServerError)]
        public void ServerAnswer_NotAJsonObject_StillMapsToStatus(int code, string body, TelemetrySendStatus status)
        {
            using FixedAnswerServer server = new(code, body);
            // The real RemoteTelemetryEndpoint is used so the body goes through an actual HTTP
            // response; FixedCodeEndpoint only ever returns empty bodies.
            RemoteTelemetryService service = new(new RemoteTelemetryEndpoint(Parts.App, server.Host, Secrets.Token), null!);

            Assert.Equal(status, service.SendSingleTelemetry(Point("maintenance")).TelemetrySendStatus);
        }

        [Fact]
        public void WrongToken_IsInvalidAccess()
        {
            using TempFolder folder = new();
            using RunningServer server = new(token: "another token");
            Parts parts = new(folder.Path);

            Assert.Equal(TelemetrySendStatus.InvalidAccess, parts.Manager(server.Host).SendTelemetryDataPoint(Point("denied")));
            Assert.Contains("refused 403: wrong access token", server.Log);
        }
    }
}
