/*
 * Seeds TestService with plans, barriers, devices and readings, fires its refresh job and compares
 * each status payload, byte for byte, with the JSON expected on that item's topic. Each case
 * covers one rule: how barrier fields are cleaned up, how a volume indicator's status depends on
 * tank type and reading, and how a sensor's status depends on its status and last reading.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class StatusTests
    {
        [Fact]
        public void NewestBarrierIsPublishedOnTheNewestPlansVlinkTopic()
        {
            string plan = TestService.Unique();
            using (var broker = new Subscriber())
            {
                // Each pair differs only in updated_at, and the first message on the later plan's
                // topic must carry the later barrier, B1.
                new TestService("{plans: [{id: 'old', updated_at: ISODate('2024-01-01')}, {id: '" + plan + "', updated_at: ISODate('2024-02-01')}]," +
                    "barriers: [{serial_number: 'bn9', name: 'old', status: 1, fieldbus_voltage: 1.0, fieldbus_current: 1.0, updated_at: ISODate('2024-01-01')}," +
                    "{serial_number: ' bn77 ', name: 'B1', status: 2, fieldbus_voltage: 24.456, fieldbus_current: null, updated_at: ISODate('2024-02-01')}]}")
                    .Fire("refresh");
                // Traced: ' bn77 ' comes out trimmed and upper-cased as BN77, 24.456 is rounded to
                // 24.46, the null current becomes 0.0, and status 2 becomes st_legado.
                Assert.Equal("{\"st_online\":1,\"st_legado\":2,\"bus_v\":24.46,\"bus_i\":0.0,\"cycle\":0,\"name\":\"B1\",\"id_sn\":\"BN77\"}",
                    broker.Wait("welvaza/siv/local/vlink/" + plan));
            }
        }

        [Fact]
        public void VolumeIndicatorStatusFollowsTankTypeAndModbusErrors()
        {
            string s = TestService.Unique();
            // reading must be a single digit: appended to the 23 fixed hex digits, it completes
            // the 24 that an ObjectId needs, and it links a device to its reading.
            string Device(string n, int tankType, int reading) =>
                "{type: 'volume', serial_prefix: 'IV', serial_number: '" + s + n + "', full_volume: 100, config: {tank_type: " + tankType + "}, last_reading: ObjectId('65a00000000000000000000" + reading + "')}";
            string Reading(int reading, string n, string level, string value, string error = null) =>
                "{_id: ObjectId('65a00000000000000000000" + reading + "'), serial_prefix: 'IV', serial_number: '" + s + n + "', liquid_level: " + level + ", value: " + value +
                (error == null ? "" : ", error: '" + error + "'") + "}";
            using (var broker = new Subscriber())
            {
                new TestService("{devices: [" + Device("a", 4, 1) + "," + Device("b", 4, 2) + "," + Device("c", 1, 3) + "," + Device("d", 1, 4) + "," +
                    Device("e", 1, 5) + "," + Device("f", 4, 6) + "], readings: [" + Reading(1, "a", "120", "5000") + "," + Reading(2, "b", "null", "5000") + "," +
                    Reading(3, "c", "null", "700") + "," + Reading(4, "d", "null", "null") + "," + Reading(5, "e", "null", "null", "Modbus exception 3") + "," +
                    Reading(6, "f", "30", "null", "Modbus exception 4") + "]}").Fire("refresh");
                string Status(string n) => broker.Wait("welvaza/siv/local/dado/IV" + s + n);
                // Tank type 4 (a, b, f) is expected online only with a liquid_level, and tank type
                // 1 (c, d, e) only with a value, so b, which has a value but no level, is offline.
                // e, offline with 'Modbus exception 3', reports st_erro 0, while f, online from
                // its level with 'Modbus exception 4', reports 1 and st_volu 0.
                Assert.Equal("{\"id_sn\":\"IV" + s + "a\",\"st_online\":1,\"st_erro\":0,\"st_lvel\":120,\"st_volu\":5000}", Status("a"));
                Assert.Equal("{\"id_sn\":\"IV" + s + "b\",\"st_online\":0,\"st_erro\":0,\"st_lvel\":0,\"st_volu\":0}", Status("b"));
                Assert.Equal("{\"id_sn\":\"IV" + s + "c\",\"st_online\":1,\"st_erro\":0,\"st_lvel\":0,\"st_volu\":700}", Status("c"));
                Assert.Equal("{\"id_sn\":\"IV" + s + "d\",\"st_online\":0,\"st_erro\":0,\"st_lvel\":0,\"st_volu\":0}", Status("d"));
                Assert.Equal("{\"id_sn\":\"IV" + s + "e\",\"st_online\":0,\"st_erro\":0,\"st_lvel\":0,\"st_volu\":0}", Status("e"));
                Assert.Equal("{\"id_sn\":\"IV" + s + "f\",\"st_online\":1,\"st_erro\":1,\"st_lvel\":30,\"st_volu\":0}", Status("f"));
            }
        }

        [Fact]
        public void LeakSensorStatusFollowsStatusAndLastReading()
        {
            string s = TestService.Unique();
            string Sensor(string n, string status, string lastReading, string deleted = "") =>
                "{type: 'sensor', serial_prefix: 'SV', serial_number: '" + s + n + "', status: '" + status + "', last_reading: " + lastReading + deleted + "}";
            // Deleting the log first ties the 'not found' line checked below to this run.
            File.Delete(TestService.Log);
            using (var broker = new Subscriber())
            {
                // The first one, with no status, is logged and the others still publish.
                new TestService("{devices: [{type: 'sensor', serial_prefix: 'SV', serial_number: '" + s + "n'}," +
                    Sensor("x", "0", "{dry: true}", ", deleted_at: ISODate('2024-01-01')") + "," + Sensor("a", "0", "{dry: true}") + "," +
                    Sensor("b", "0", "{dry: false}") + "," + Sensor("c", "1", "{dry: true}") + "," + Sensor("d", "0", "null") + "]}").Fire("refresh");
                string Status(string n, int seconds = 20) => broker.Wait("welvaza/siv/local/dado/SV" + s + n, seconds);
                // Status '0' is expected online, with dry true giving st_drywet 1 (a) and dry
                // false giving 0 (b); status '1' (c) and a null last_reading (d) give offline and
                // 0.
                Assert.Equal("{\"id_sn\":\"SV" + s + "a\",\"st_online\":1,\"st_drywet\":1}", Status("a"));
                Assert.Equal("{\"id_sn\":\"SV" + s + "b\",\"st_online\":1,\"st_drywet\":0}", Status("b"));
                Assert.Equal("{\"id_sn\":\"SV" + s + "c\",\"st_online\":0,\"st_drywet\":0}", Status("c"));
                Assert.Equal("{\"id_sn\":\"SV" + s + "d\",\"st_online\":0,\"st_drywet\":0}", Status("d"));
                // x, with deleted_at, must not publish; a two-second wait keeps that expected
                // absence from costing the 20-second default.
                Assert.Null(Status("x", 2));
                Assert.Contains(File.ReadAllLines(TestService.Log), line => line.EndsWith("Element 'status' not found."));
            }
        }
    }
}
