/*
 * Checks the service's syncing against an ApiServer listening on port 443 and a Subscriber on the
 * broker: the API check at startup, the volume and sensor syncs that post changed devices, and the
 * watermark files those syncs leave in the work folder. Each test seeds TestService, fires a job
 * by name, then polls with Eventually or waits on the subscriber.
 */
using ApiStub;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SyncTests
    {
        /// <summary>
        /// Reads the file that a sync leaves under its own name in the work folder; the result is
        /// null while that file is missing.
        /// </summary>
        private static string Watermark(string file)
        {
            string path = Path.Combine(TestService.Work, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static string Plan(string id) => "plans: [{id: '" + id + "', updated_at: ISODate('2024-01-01')}]";

        [Fact]
        public void ApiCheckPrintsSuccessOrPublishesTheAviso()
        {
            string plan = TestService.Unique();
            var console = new StringWriter();
            Console.SetOut(console);
            using (var broker = new Subscriber())
            {
                using (new ApiServer(new[] { plan }))
                {
                    new TestService("{" + Plan(plan) + "}");
                    Assert.True(TestService.Eventually(() => console.ToString().Contains("Conexão bem-sucedida!")));
                    Assert.Null(broker.Wait("welvaza/siv/local/aviso/" + plan, 2));

                    new TestService("{plans: []}");
                    // Wait matches the topic followed by a space, so only a message whose topic
                    // ends at the slash, with no plan id, satisfies it.
                    Assert.Equal("{\"version\":\"1-1\"}", broker.Wait("welvaza/siv/local/aviso/"));
                }
                // The ApiServer is disposed by now, so the API cannot be reached and the aviso for
                // the plan is expected.
                new TestService("{" + Plan(plan) + "}");
                Assert.Equal("{\"version\":\"1-1\"}", broker.Wait("welvaza/siv/local/aviso/" + plan));
            }
        }

        [Fact]
        public void VolumeSyncPostsTheNewestDocumentOfEachChangedSerialAndKeepsTheNewestAsWatermark()
        {
            string plan = TestService.Unique();
            string Volume(string n, string updated) =>
                "{type: 'volume', serial_prefix: 'IV', serial_number: '" + plan + n + "', updated_at: ISODate('" + updated + "')}";
            File.Delete(Path.Combine(TestService.Work, "syncDevicesIndicadorV"));
            File.Delete(TestService.Log);
            using (var api = new ApiServer(new[] { plan }))
            {
                var service = new TestService("{" + Plan(plan) + ", devices: [" + Volume("a", "2024-01-01") + "," + Volume("a", "2024-01-02") + "," +
                    Volume("b", "2024-01-03") + ", {type: 'sensor', serial_prefix: 'SV', serial_number: '" + plan + "', updated_at: ISODate('2024-01-04')}]}");
                service.Fire("syncDevicesIndicador");
                service.Fire("syncDevicesIndicador"); // a tick while the first run still goes: it does not run again
                Assert.True(TestService.Eventually(() => Watermark("syncDevicesIndicadorV") == "2024-01-03T00:00:00Z"));
                // Assert.Single needs exactly one such line in the log, which was deleted before
                // the run.
                Assert.Single(File.ReadAllLines(TestService.Log), line => line.EndsWith("1970-02-05T14:07:03.608Z"));
                // Taken under the same lock that the ApiServer's handler holds while it stores
                // posts.
                lock (api.Devices)
                {
                    // Only the volumes are expected, not the sensor. The ApiServer keeps the last
                    // post for each serial, so a's stored later updated_at shows that its newest
                    // document was posted last or alone.
                    Assert.Equal(new[] { "IV" + plan + "a", "IV" + plan + "b" }, api.Devices[plan].Keys.OrderBy(k => k));
                    Assert.Equal("2024-01-02T00:00:00Z", (string)api.Devices[plan]["IV" + plan + "a"]["updated_at"]);
                    Assert.Equal("volume", (string)api.Devices[plan]["IV" + plan + "b"]["type"]);
                    // Cleared so the next run's posts can be told apart from these.
                    api.Devices[plan].Clear();
                }

                service.Data["devices"].AsBsonArray.Add(BsonDocument.Parse(Volume("c", "2024-01-05")));
                service.Fire("syncDevicesIndicador");
                Assert.True(TestService.Eventually(() => Watermark("syncDevicesIndicadorV") == "2024-01-05T00:00:00Z"));
                // Only c, newer than the watermark, is expected; a and b are not posted again.
                lock (api.Devices)
                    Assert.Equal(new[] { "IV" + plan + "c" }, api.Devices[plan].Keys);
            }
        }

        [Fact]
        public void SensorSyncPostsToTheApiOrFallsBackToTheCadastrosTopic()
        {
            string plan = TestService.Unique();
            string Sensor(string n, string created, string updated) =>
                "{type: 'sensor', serial_prefix: 'SV', serial_number: '" + plan + n + "', created_at: ISODate('" + created + "'), updated_at: ISODate('" + updated + "')}";
            File.Delete(Path.Combine(TestService.Work, "syncDevicesSensorV"));
            using (var broker = new Subscriber())
            {
                TestService service;
                using (var api = new ApiServer(new[] { plan }))
                {
                    // Sent newest created first, the last one sent is not the newest updated: the watermark is.
                    service = new TestService("{" + Plan(plan) + ", devices: [" + Sensor("a", "2024-01-02", "2024-01-05") + "," + Sensor("b", "2024-01-01", "2024-01-03") + "]}");
                    service.Fire("syncDevicesSensor");
                    Assert.True(TestService.Eventually(() => Watermark("syncDevicesSensorV") == "2024-01-05T00:00:00Z"));
                    lock (api.Devices)
                        Assert.Equal(new[] { "SV" + plan + "a", "SV" + plan + "b" }, api.Devices[plan].Keys.OrderBy(k => k));
                }

                // The ApiServer is disposed by now. The expected fallback message carries the same
                // type, uuid and data fields as the API's form, with data still a JSON string that
                // needs a second parse.
                service.Data["devices"].AsBsonArray.Add(BsonDocument.Parse(Sensor("c", "2024-01-06", "2024-01-06")));
                service.Fire("syncDevicesSensor");
                var values = JObject.Parse(broker.Wait("welvaza/siv/local/cadastros/" + plan));
                Assert.Equal("sensor", (string)values["type"]);
                Assert.Equal(plan, (string)values["uuid"]);
                Assert.Equal(plan + "c", (string)JObject.Parse((string)values["data"])["serial_number"]);
                // The watermark still advances to c's updated_at without the API.
                Assert.True(TestService.Eventually(() => Watermark("syncDevicesSensorV") == "2024-01-06T00:00:00Z"));
            }

            // A query error (plans is no collection) is logged by the API check that OnStart runs and by the sensor sync.
            File.Delete(TestService.Log);
            new TestService("{plans: 0}").Fire("syncDevicesSensor");
            Assert.True(TestService.Eventually(() => File.Exists(TestService.Log) && File.ReadAllLines(TestService.Log).Count(line => line.Contains("Command find failed")) == 2));
        }
    }
}
