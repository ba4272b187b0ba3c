/*
 * Checks LocalTelemetryContainer grouping and editing, LocalTelemetryEndpoint file round trips
 * with unreadable files, and TelemetryHelper's Retry-After parsing, without any manager. Point
 * fixes every field, including the timestamp, so two calls with the same arguments describe the
 * same event. Overriding one key parameter moves an event into a new group.
 */
using System;
using System.IO;
using System.Linq;
using AlbeLix.Helper;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Enums;
using DrabeRex.Model.Telemetry.Local;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;
using RestSharp;
using Xunit;

namespace DrabeRex.Tests
{
    /// <summary>
    /// The queued store, its groups and events, and the Retry-After header it keeps.
    /// </summary>
    public sealed class StoreTests
    {
        private static TelemetryEventDataPoint Point(string action, int appId = 1, string version = "1.0",
            string promoTag = "promo", string purpose = "purpose", string userId = "user") =>
            new(TelemetryType.Event, "store", action, appId, null, 0, new DateTime(2026, 1, 2, 3, 4, 5), version,
                promoTag, purpose, userId);

        [Fact]
        public void QueuedGroupsAndEvents_CanBeEdited()
        {
            // Two points share every group key and land in group 0; the appId 2 point opens a
            // second group.
            LocalTelemetryContainer container = new(1);
            container.AddTelemetryDataPoint(Point("first"));
            container.AddTelemetryDataPoint(Point("second"));
            container.AddTelemetryDataPoint(Point("other", appId: 2));
            var group = container.LocalTelemetryEventData[0];

            // Removal matches by field values: a separately built Point with the same fields
            // removes the stored event.
            container.RemoveEvent(Point("first"));
            Assert.Equal("second", Assert.Single(group.Events).Action);
            container.RemoveEvent(Point("second"));
            // Removing the last event leaves the empty group in place by default.
            Assert.Contains(group, container.LocalTelemetryEventData);
            container.AddTelemetryDataPoint(Point("second"));
            // Passing true also drops a group that the removal empties.
            container.RemoveEvent(Point("second"), true);
            Assert.DoesNotContain(group, container.LocalTelemetryEventData);
            // RemoveData drops the whole group whose keys match, whatever the action ("any"
            // matches no stored event).
            container.RemoveData(Point("any", appId: 2));
            Assert.Empty(container.LocalTelemetryEventData);

            // The detached group is still usable on its own for event edits.
            group.AddEvent("cat", "act", "label", 1.0);
            group.AddEvent(new LocalTelemetryEvent("cat", "kept"));
            // Values differing by 0.0004 still count as equal, so the "act" event goes and "kept",
            // with another action, stays.
            group.RemoveEvent("cat", "act", "label", 1.0004);
            Assert.Equal("kept", Assert.Single(group.Events).Action);
        }

        [Fact]
        public void Events_AreGroupedByAppVersionPromoTagPurposeAndUser()
        {
            LocalTelemetryContainer container = new(1);
            container.AddTelemetryDataPoint(Point("base"));
            TelemetryEventDataPoint sameGroup = Point("same");
            // A different session id does not split the group.
            sameGroup.SessionId = "another session";
            container.AddTelemetryDataPoint(sameGroup);
            container.AddTelemetryDataPoint(Point("app", appId: 2));
            container.AddTelemetryDataPoint(Point("version", version: "2.0"));
            container.AddTelemetryDataPoint(Point("promo", promoTag: "other"));
            container.AddTelemetryDataPoint(Point("purpose", purpose: "other"));
            container.AddTelemetryDataPoint(Point("user", userId: "other"));
            container.AddTelemetryDataPoint(Point("null version", version: null!));

            // Seven groups: base and same share one, and app id, version, promo tag, purpose, user
            // and a null version each open their own.
            Assert.Equal(7, container.LocalTelemetryEventData.Count);
            Assert.Equal(new[] { "base", "same" }, container.LocalTelemetryEventData[0].Events.Select(x => x.Action));
        }

        [Fact]
        public void Store_RoundTripsInItsFile_AndACorruptOrWrongPasswordOneReadsAsNone()
        {
            using TempFolder folder = new();
            LocalTelemetryEndpoint named = new(folder.Path, "named.zip");
            LocalTelemetryContainer written = new(42) { Uuid = Guid.NewGuid().ToString() };
            written.AddTelemetryDataPoint(Point("kept"));
            named.Write(written);
            LocalTelemetryContainer read = named.Read()!;
            // Flow id and uuid both survive the write and read through the named file.
            Assert.Equal((42, written.Uuid), (read.FlowId, read.Uuid));
            Assert.Equal("kept", read.LocalTelemetryEventData.Single().Events.Single().Action);

            LocalTelemetryEndpoint endpoint = new(folder.Path);
            string file = Path.Combine(folder.Path, ".teleData2");
            // A file that is not a zip reads as null rather than throwing.
            File.WriteAllText(file, "not a zip");
            Assert.Null(endpoint.Read());
            // A valid zip holding the same container but encrypted with another password also
            // reads as null.
            ZippedJsonSerializationHelper.SerializeToFileInZip(written, ".teleData2", file, "another password");
            Assert.Null(endpoint.Read());

            // The service then starts a new store over it.
            Assert.Empty(new LocalTelemetryService(endpoint, null!).GetTelemetryContainer()!.LocalTelemetryEventData);
        }

        [Fact]
        public void RetryAfter_IsReadInSecondsOrHttpDate_ElseTheDefaultDelay()
        {
            RecordingLogger logger = new();
            DateTime now = DateTime.Now;
            DateTime date = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            Parameter[] Header(string value) => new Parameter[] { new HeaderParameter("Retry-After", value) };

            // The header name is matched case-sensitively, so the lowercase form is not found.
            Assert.False(TelemetryHelper.RetryAfterHeaderExists(new Parameter[] { new HeaderParameter("retry-after", "5") }));
            // A number is read as seconds: 120 gives now plus 120 s, with a window for run time.
            Assert.InRange(TelemetryHelper.GetRetryAfterHeaderValue(Header("120"), 30000, logger),
                now.AddSeconds(119), now.AddSeconds(125));
            // An RFC 1123 date ("r" format) is read as UTC and returned in local time.
            Assert.Equal(date.ToLocalTime(),
                TelemetryHelper.GetRetryAfterHeaderValue(Header(date.ToString("r")), 30000, logger));
            // Neither valid form logs anything.
            Assert.Empty(logger.Messages);
            // An unparseable value falls back to the default of 30000 ms, that is about now plus
            // 30 s, and logs exactly one message.
            Assert.InRange(TelemetryHelper.GetRetryAfterHeaderValue(Header("soon"), 30000, logger),
                now.AddSeconds(29), now.AddSeconds(35));
            Assert.Single(logger.Messages);
        }
    }
}
