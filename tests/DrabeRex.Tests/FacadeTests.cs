using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AlbeLix.Helper;
using AlbeLix.Models;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Local;
using DrabeRex.Model.Telemetry.Remote.Enums;
using PrinoTia.Model.Models;
using PrinoTia.Model.Providers;
using PrinoTia.Model.Registration.Local;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace DrabeRex.Tests
{
    /// <summary>
    /// The facade composes once per process: one stand-in server, the host set before the facade is
    /// first touched, and a company folder of its own, removed afterwards.
    /// </summary>
    public sealed class FacadeFixture : IDisposable
    {
        internal RunningServer Server { get; } = new();
        internal RecordingLogger Logger { get; } = new();
        internal AppInformation App { get; }
        internal string Folder { get; }

        public FacadeFixture()
        {
            Environment.SetEnvironmentVariable("DRABEREX_TELEMETRY_HOST", Server.Host);
            App = new AppInformation
            {
                CompanyName = "DrabeRexTests-" + Guid.NewGuid().ToString("N"), AppId = 5, VersionString = "1.2.3",
                PromoTag = "promo", Purpose = "test"
            };
            Folder = ApplicationPathHelper.GetCompanyLocalAppDataPath(App.CompanyName);
        }

        /// <summary>
        /// The facade's store, read and written as the facade does.
        /// </summary>
        internal LocalTelemetryService Store => new(new LocalTelemetryEndpoint(Folder), Logger);

        internal void Compose() => DrabeRexFacade.Compose(App, CultureInfo.InvariantCulture, 100, Logger);

        internal void ComposeWithEmptyStore()
        {
            Compose();
            DrabeRexFacade.ResetLocalTelemetry();
        }

        public void Dispose()
        {
            Server.Dispose();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Facade")]
    public sealed class FacadeCollection : ICollectionFixture<FacadeFixture>
    {
    }

    /// <summary>
    /// Runs the compose test first, so it sees the facade before it is composed.
    /// </summary>
    public sealed class ComposeFirstOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases)
            where TTestCase : ITestCase =>
            testCases.OrderBy(x => x.TestMethod.Method.Name != nameof(FacadeTests.Compose_RefusesNullOrNegative_ThenComposesOnce));
    }

    [Collection("Facade")]
    [TestCaseOrderer("DrabeRex.Tests.ComposeFirstOrderer", "DrabeRex.Tests")]
    public sealed class FacadeTests
    {
        private readonly FacadeFixture _fixture;

        public FacadeTests(FacadeFixture fixture) => _fixture = fixture;

        [Fact]
        public void Compose_RefusesNullOrNegative_ThenComposesOnce()
        {
            RecordingLogger logger = new();
            Assert.False(DrabeRexFacade.IsComposed);

            DrabeRexFacade.Compose(null!, CultureInfo.InvariantCulture, 100, logger);
            DrabeRexFacade.Compose(_fixture.App, null!, 100, logger);
            DrabeRexFacade.Compose(_fixture.App, CultureInfo.InvariantCulture, -1, logger);
            Assert.False(DrabeRexFacade.IsComposed);
            Assert.Equal(3, logger.Messages.Count(x => x.StartsWith("error")));

            _fixture.Compose();
            Assert.True(DrabeRexFacade.IsComposed);

            // Later calls are ignored: not even their null argument is looked at.
            DrabeRexFacade.Compose(null!, CultureInfo.InvariantCulture, 100, "other", logger);
            Assert.Equal(3, logger.Messages.Count);
            Assert.True(DrabeRexFacade.IsComposed);
        }

        [Fact]
        public async Task SendEvent_ReachesServerSignedOrFailsLocally()
        {
            _fixture.ComposeWithEmptyStore();

            Assert.Equal(TelemetrySendStatus.Ok, DrabeRexFacade.SendEventTelemetry("send", "sync", "label", 2.5));
            Assert.Equal(TelemetrySendStatus.Ok, await DrabeRexFacade.SendEventTelemetryAsync("send", "async", true));
            string userId = _fixture.Store.GetUuid()!;
            Assert.Contains($"category=send, action=sync, label=label, value=2.5, user={userId}", _fixture.Server.Log);
            Assert.Contains("category=send, action=async", _fixture.Server.Log);

            Assert.Equal(TelemetrySendStatus.LocalException, DrabeRexFacade.SendEventTelemetry("", "empty"));
            Assert.Equal(TelemetrySendStatus.LocalException, await DrabeRexFacade.SendEventTelemetryAsync("send", " "));
        }

        [Fact]
        public void AddLocalEvent_StoresInPasswordZipGroupedByApp()
        {
            _fixture.ComposeWithEmptyStore();

            DrabeRexFacade.AddLocalEventTelemetry("store", "one", "label", 1);
            DrabeRexFacade.AddLocalEventTelemetry("store", "two", true);

            Assert.True(File.Exists(Path.Combine(_fixture.Folder, ".teleData2")));
            var group = Assert.Single(_fixture.Store.GetTelemetryContainer()!.LocalTelemetryEventData);
            Assert.Equal((5, "promo", "1.2.3", "test"), (group.AppId, group.AppPromoTag, group.AppVersion, group.AppPurpose));
            Assert.Equal(_fixture.Store.GetUuid(), group.UserUuid);
            Assert.Equal(new[] { "one", "two" }, group.Events.Select(x => x.Action));
            Assert.DoesNotContain("action=one", _fixture.Server.Log);
        }

        [Fact]
        public void Count_IsTheNumberOfGroups()
        {
            _fixture.ComposeWithEmptyStore();
            Assert.Equal(0, DrabeRexFacade.GetTelemetryEntryCount());

            DrabeRexFacade.AddLocalEventTelemetry("count", "one");
            DrabeRexFacade.AddLocalEventTelemetry("count", "two");

            Assert.Equal(1, DrabeRexFacade.GetTelemetryEntryCount());
        }

        [Fact]
        public void SendLocal_UploadsQueueWhenDueOrForced()
        {
            _fixture.ComposeWithEmptyStore();
            Assert.Equal(TelemetrySendStatus.NoData, DrabeRexFacade.SendLocalTelemetry(true));

            DrabeRexFacade.AddLocalEventTelemetry("upload", "first");
            DrabeRexFacade.AddLocalEventTelemetry("upload", "second");
            Assert.Equal(TelemetrySendStatus.BlockedByNextUploadDateTime, DrabeRexFacade.SendLocalTelemetry());
            Assert.Equal(TelemetrySendStatus.Ok, DrabeRexFacade.SendLocalTelemetry(true));
            Assert.Equal(0, DrabeRexFacade.GetTelemetryEntryCount());
            Assert.Contains("category=upload, action=first", _fixture.Server.Log);
            Assert.Contains("category=upload, action=second", _fixture.Server.Log);

            // Once the next-upload time has passed, no force is needed; the time then moves on.
            DrabeRexFacade.AddLocalEventTelemetry("upload", "due");
            _fixture.Store.SetNextLocalUploadDateTime(DateTime.Now.AddMinutes(-1));
            Assert.Equal(TelemetrySendStatus.Ok, DrabeRexFacade.SendLocalTelemetry());
            Assert.Contains("category=upload, action=due", _fixture.Server.Log);
            Assert.True(_fixture.Store.TelemetryCallBlockedByNextUploadDateTime());
        }

        [Fact]
        public async Task SendOrAdd_QueuesWhatIsNotSent()
        {
            _fixture.ComposeWithEmptyStore();

            DrabeRexFacade.SendOrAddEventTelemetry("fallback", "sent");
            Assert.Contains("category=fallback, action=sent", _fixture.Server.Log);
            Assert.Equal(0, DrabeRexFacade.GetTelemetryEntryCount());

            // A kept Retry-After answers TooManyRequests without a call, so the event is queued.
            _fixture.Store.SetRetryAfterDateTime(DateTime.Now.AddHours(1));
            await DrabeRexFacade.SendOrAddEventTelemetryAsync("fallback", "held");
            Assert.DoesNotContain("action=held", _fixture.Server.Log);
            Assert.Equal("held", Assert.Single(Assert.Single(_fixture.Store.GetTelemetryContainer()!.LocalTelemetryEventData).Events).Action);

            DrabeRexFacade.ResetLocalTelemetry();
        }

        [Fact]
        public void Reset_GivesEmptyStoreWithTheRegisteredUserId()
        {
            _fixture.ComposeWithEmptyStore();
            DrabeRexFacade.AddLocalEventTelemetry("reset", "one");
            _fixture.Store.SetRetryAfterDateTime(DateTime.Now.AddHours(1));
            string userId = Guid.NewGuid().ToString();
            new LocalRegistrationService(new LocalRegistrationEndpoint(_fixture.Folder), new RegistrationTimeProvider())
                .SetLocalUser(new User { IxnoTec = userId });

            DrabeRexFacade.ResetLocalTelemetry();

            Assert.Equal(0, DrabeRexFacade.GetTelemetryEntryCount());
            Assert.False(_fixture.Store.TelemetryCallBlockedByRetryAfterHeader());
            Assert.Equal(userId, _fixture.Store.GetUuid());
        }

        [Fact]
        public void Timer_TickUploadsTheQueueWhenNoOtherUploadHoldsTheMutex()
        {
            _fixture.ComposeWithEmptyStore();
            DrabeRexFacade.AddLocalEventTelemetry("timer", "timed");
            _fixture.Store.SetNextLocalUploadDateTime(DateTime.Now.AddMinutes(-1));
            MethodInfo tick = typeof(DrabeRexFacade).GetMethod("TimerOnElapsed", BindingFlags.NonPublic | BindingFlags.Static)!;

            // While an upload of this process holds the mutex, a tick is refused and leaves it held.
            Assert.True(UploadMutex.Register());
            _ = tick.Invoke(null, new object?[] { null, null });
            Assert.Contains("info #5 - Transfer of telemetry data not allowed.", _fixture.Logger.Messages);
            Assert.DoesNotContain("action=timed", _fixture.Server.Log);
            UploadMutex.Unregister();

            _ = tick.Invoke(null, new object?[] { null, null });
            Assert.Contains("debug #4 - (1)", _fixture.Logger.Messages);
            Assert.Contains("category=timer, action=timed", _fixture.Server.Log);
            Assert.Equal(0, DrabeRexFacade.GetTelemetryEntryCount());
        }
    }
}
