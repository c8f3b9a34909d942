/*
 * Runs the built service end to end and checks what it publishes and logs: once under mono-service
 * from a per-plan work folder until SIGTERM ends it, and once through TestService with a log file
 * filled beforehand. Each Subscriber is created before the service starts and waits for its
 * SUBACK, so messages published right at startup are still received.
 */
using MongoDB.Bson;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void MonoServiceStartsItFromTheWorkingFolderAndSigtermEndsIt()
        {
            string plan = TestService.Unique(), work = Path.Combine(TestService.Work, plan);
            TestService.Configure(work, BsonDocument.Parse("{plans: [{id: '" + plan + "', updated_at: ISODate('2024-01-01')}]}"));
            using (var broker = new Subscriber())
            {
                // --no-daemon keeps mono-service in the foreground, so service.Id is the process
                // the SIGTERM reaches; -d sets the working folder and -l puts the lock file in
                // that folder.
                var service = Process.Start(new ProcessStartInfo("mono-service",
                    "--no-daemon -d:" + work + " -l:" + work + "/lock " + Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location), "ServiceByPassSIV4Local.exe")) { UseShellExecute = false });
                // With no API, the check that OnStart runs at once publishes the aviso.
                Assert.Equal("{\"version\":\"1-1\"}", broker.Wait("welvaza/siv/local/aviso/" + plan));
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                // After 10 seconds WaitForExit returns false, so the assertion fails instead of
                // the test hanging.
                Assert.True(service.WaitForExit(10000));
            }
        }

        [Fact]
        public void AFailingDeviceIsLoggedKeepingTheNewest900EntriesAndTheOthersStillPublish()
        {
            string s = TestService.Unique(), log = TestService.Log;
            File.WriteAllLines(log, Enumerable.Repeat("old", 1000));
            using (var broker = new Subscriber())
            {
                // x's last_reading is a plain string rather than the ObjectId of a reading, while
                // y's points at a reading whose value, 7, must come out as st_volu.
                new TestService("{barriers: [{serial_number: 'bn1', name: 'b', status: 1, fieldbus_voltage: null, fieldbus_current: null}], devices: [" +
                    "{type: 'volume', serial_prefix: 'IV', serial_number: '" + s + "x', full_volume: 1, config: {tank_type: 1}, last_reading: 'bad" + s + "'}," +
                    "{type: 'volume', serial_prefix: 'IV', serial_number: '" + s + "y', full_volume: 1, config: {tank_type: 1}, last_reading: ObjectId('65a000000000000000000001')}]," +
                    "readings: [{_id: ObjectId('65a000000000000000000001'), serial_prefix: 'IV', serial_number: '" + s + "y', value: 7}]}").Fire("refresh");
                Assert.Equal("{\"id_sn\":\"IV" + s + "y\",\"st_online\":1,\"st_erro\":0,\"st_lvel\":0,\"st_volu\":7}", broker.Wait("welvaza/siv/local/dado/IV" + s + "y"));
            }
            // 1000 old lines and the error's three entries make 1003: the oldest 103 go.
            string[] lines = File.ReadAllLines(log);
            Assert.Equal(897, lines.Count(line => line == "old"));
            Assert.Contains(lines, line => line.Contains("bad" + s));
        }
    }
}
