/*
 * Runs as a Windows service that reads the MongoDB port from a JSON config, opens the "siv"
 * database and starts four repeating timers. Every 30 s, refresh sends the newest barrier document
 * and the latest state of each non-deleted device through MQTTBroker.sendMessage. Two other timers
 * POST changed "volume" and "sensor" device records to the HTTP API, falling back to the broker,
 * and keep a watermark of the last sent "updated_at" in per-key files. A fifth path checks the API
 * every 5 minutes for the current plan id and sends a notice when the call fails. All of them rely
 * on OnStart having set the collections and the shared handler, use the plan id from getPlansId,
 * and log failures to logs.txt.
 */
using Microsoft.CSharp.RuntimeBinder;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceByPassSIV4Local.Utils;
using ServiceByPassSIV4Local.Utils.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;

namespace ServiceByPassSIV4Local
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Elapsed handlers of these timers run on thread-pool threads, so the sync methods can run
        /// at the same time as each other.
        /// </summary>
        private System.Timers.Timer syncLeituras;
        private System.Timers.Timer syncConexao;
        private System.Timers.Timer syncDispositivosIndicador;
        private System.Timers.Timer syncDispositivosSensor;
        private MongoClient mongoClient;
        private IMongoDatabase database;
        private IMongoCollection<BsonDocument> devices;
        private IMongoCollection<BsonDocument> readings;
        private IMongoCollection<BsonDocument> barriers;
        private IMongoCollection<BsonDocument> plans;
        /// <summary>
        /// Newest barrier document from the latest getBarrier run; it is only read inside
        /// getBarrier and keeps its old value when a run finds no barriers.
        /// </summary>
        private BsonDocument vlink;
        /// <summary>
        /// Full device list from the most recent getDevices pass, replaced on every pass.
        /// </summary>
        private List<BsonDocument> ativos;
        /// <summary>
        /// Built once in OnStart and passed to every HttpClient the sync methods create, so they
        /// all share its proxy and credential settings.
        /// </summary>
        private HttpClientHandler handler;
        /// <summary>
        /// Base address ending in a slash, because the API paths are appended to it without one.
        /// </summary>
        private string p38 = "https://p38.example/";
        // SIV - LOCAL
        private string portaMongo = "27017";
        /// <summary>
        /// The Mongo connection string is this prefix plus portaMongo, whose default is replaced
        /// from the config file in OnStart.
        /// </summary>
        private string connection = "mongodb://localhost:";

        /// <summary>
        /// Busy flags for the two device syncs: a run sets its flag to false at the start and back
        /// to true when it finishes, so a timer tick that arrives mid-run returns at once.
        /// </summary>
        private bool _syncDevicesIndicador = true;
        private bool _syncDevicesSensor = true;

        /// <summary>
        /// Only sets up the designer's component container; all runtime setup happens in OnStart.
        /// </summary>
        public Service1()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Order matters: the handler and the collections must exist before the timers start,
        /// because every handler uses them.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Requests go through the system default proxy and authenticate with the service
            // account's default credentials.
            handler = new HttpClientHandler()
            {
                UseProxy = true,
                Proxy = WebRequest.DefaultWebProxy,
                UseDefaultCredentials = true
            };

            #region Config file

            // Removing " (x86)" makes a 32-bit process still resolve to the 64-bit Program Files
            // folder, for example "C:\Program Files (x86)" becomes "C:\Program Files".
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace(" (x86)", ""), @"WELVAZA\SIV\resources\config.json");

            // This read is outside any try, so a missing or unreadable config file makes OnStart
            // throw before the database or the timers are set up.
            string fileContents = File.ReadAllText(filePath);

            if (fileContents != null)
            {
                dynamic configs = JsonConvert.DeserializeObject(fileContents);
                JValue porta = (JValue)configs["mongoose"]["port"];
                portaMongo = porta.Value.ToString();
            }

            #endregion

            try
            {
                // The driver connects lazily, so an unreachable server shows up later as failed
                // queries rather than here.
                mongoClient = new MongoClient(connection + portaMongo);
                database = mongoClient.GetDatabase("siv");
                devices = database.GetCollection<BsonDocument>("devices");
                readings = database.GetCollection<BsonDocument>("readings");
                barriers = database.GetCollection<BsonDocument>("barriers");
                plans = database.GetCollection<BsonDocument>("plans");
            }
            catch (Exception e)
            {
                // If this fails, the collections stay null. Each handler's first query then
                // throws, and the handler logs the error and returns.
                RegistrarErro(e);
            }

            // Sends barrier and device state every 30 s.
            syncLeituras = new System.Timers.Timer();
            syncLeituras.Interval = 30000;
            syncLeituras.Elapsed += new ElapsedEventHandler(refresh);
            syncLeituras.AutoReset = true;
            syncLeituras.Start();

            // Syncs "volume" devices to the API every 30 s.
            syncDispositivosIndicador = new System.Timers.Timer();
            syncDispositivosIndicador.Interval = 30000;
            syncDispositivosIndicador.Elapsed += new ElapsedEventHandler(syncDevicesIndicador);
            syncDispositivosIndicador.AutoReset = true;
            syncDispositivosIndicador.Start();

            // Syncs "sensor" devices to the API every 60 s.
            syncDispositivosSensor = new System.Timers.Timer();
            syncDispositivosSensor.Interval = 60000;
            syncDispositivosSensor.Elapsed += new ElapsedEventHandler(syncDevicesSensor);
            syncDispositivosSensor.AutoReset = true;
            syncDispositivosSensor.Start();

            // Runs the connectivity check once right away, because its timer first fires only
            // after 300000 ms (5 minutes).
            syncMqtt(null, null);

            syncConexao = new System.Timers.Timer();
            syncConexao.Interval = 300000;
            syncConexao.Elapsed += new ElapsedEventHandler(syncMqtt);
            syncConexao.AutoReset = true;
            syncConexao.Start();

        }

        protected override void OnStop()
        {

        }

        /// <summary>
        /// async void timer handler with its own error handling. It resolves the plan id, probes
        /// the vlink endpoint for that id, and if the probe fails for any reason it sends
        /// {"version":"1-1"} on the notice topic for the id.
        /// </summary>
        private async void syncMqtt(object sender, EventArgs e)
        {
            string _id = "";
            try
            {
                // Comes back as an empty string when the plans collection is empty. The URL then
                // has nothing between "vlink/" and "?version=1-1".
                _id = await getPlansId();
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
                return;
            }

            try
            {
                HttpClient httpClient = new HttpClient(handler);
                HttpResponseMessage response = await httpClient.GetAsync(p38 + "api/v1/dispositivo/legado/vlink/" + _id + "?version=1-1");
                // Any non-2xx status throws here, so HTTP errors and network errors both end up in
                // the broker fallback below.
                response.EnsureSuccessStatusCode();
                Console.WriteLine("Conexão bem-sucedida!");
            }
            catch (Exception ex)
            {
                var postData = new Dictionary<string, string>
                {
                    { "version", "1-1" }
                };

                MQTTBroker mQTT = new MQTTBroker();
                mQTT.sendMessage("welvaza/siv/local/aviso/" + _id, JsonConvert.SerializeObject(postData));
            }

        }

        /// <summary>
        /// Sorts all plans by updated_at descending and returns the "id" field (not "_id") of the
        /// first one as text, or "" when there are none. A newest plan without "id" makes the
        /// indexer throw, and the caller handles that.
        /// </summary>
        public async Task<string> getPlansId()
        {
            var sort = Builders<BsonDocument>.Sort.Descending("updated_at");
            var documents = await plans.Find(new BsonDocument()).Sort(sort).ToListAsync();
            string _id = "";

            foreach (BsonDocument json in documents)
            {
                _id = json["id"].ToString();

                break;
            }

            return _id;
        }

        /// <summary>
        /// This forwards changed "sensor" devices to the API, or to the broker when the POST
        /// throws. The newest "updated_at" sent is persisted as the watermark for the next run.
        /// </summary>
        private async void syncDevicesSensor(object sender, EventArgs e)
        {
            // A tick that comes while the previous run still goes (500 ms per device) returns at once.
            if (!_syncDevicesSensor)
                return;
            _syncDevicesSensor = false;

            string _id = "";
            try
            {
                _id = await getPlansId();
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
                _syncDevicesSensor = true;
                return;
            }

            // Serials already handled in this run. Later documents with the same prefix+serial are
            // skipped and play no part in the watermark.
            List<string> jaFoi = new List<string>();

            #region Ultima sincronizacao devices

            // Default watermark used when no saved value can be loaded.
            string device_sync = "1970-02-05T14:07:03.608Z";

            try
            {
                // LoadData returns null when the file is missing (the first run, for example), so
                // the default stays.
                string syncDevice = LoadData("syncDevicesSensorV");
                if (syncDevice != null)
                {
                    device_sync = syncDevice;
                }
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }

            #endregion

            // Sorted by created_at, so among duplicates of one serial the most recently created
            // document is the one sent.
            var sort = Builders<BsonDocument>.Sort.Descending("created_at");

            // Starts from the default so filterTime always holds a filter, even if parsing the
            // saved value fails.
            var filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse("1970-02-05T14:07:03.608Z", null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);

            try
            {
                // The saved text is whatever BsonValue.ToString gave for a stored updated_at.
                // AssumeUniversal treats text without an offset as UTC. Gt is strict, so the
                // document at exactly the watermark is not fetched again.
                filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse(device_sync, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
                filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse("1970-02-05T14:07:03.608Z", null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);
            }

            var filterType = Builders<BsonDocument>.Filter.Eq<string>("type", "sensor");
            var filter = Builders<BsonDocument>.Filter.And(filterTime, filterType);
            // The whole matching set is loaded before the loop starts. Changes made during the
            // slow loop are picked up on the next run.
            var documents = await devices.Find(filter).Sort(sort).ToListAsync();

            // The watermark becomes the newest "updated_at" sent, kept older than every device left
            // unsent, so that those are sent again on the next run.
            List<BsonValue> enviados = new List<BsonValue>();
            // MaxKey compares above every BSON value, so when nothing fails, every sent updated_at
            // is eligible to become the watermark.
            BsonValue pendente = BsonMaxKey.Value;

            foreach (BsonDocument json in documents)
            {
                // The pause comes before every document, including skipped duplicates. For
                // example, 150 documents take at least 75 s, so one or more 60 s ticks fall on the
                // busy flag.
                await Task.Delay(500);

                // Identity key: prefix and number joined, for example "AB" and "0042" give
                // "AB0042".
                string serial_number = json["serial_prefix"].ToString() + json["serial_number"].ToString();

                if (!jaFoi.Contains(serial_number))
                {
                    var parameters = new Dictionary<string, object>();

                    foreach (var element in json.Elements)

                    {
                        // Every field, including nested documents, numbers and dates, is flattened
                        // to its BsonValue.ToString text before being serialized.
                        parameters[element.Name] = element.Value.ToString();

                    }

                    string data = parameters.ToJson();


                    // Marked before sending, so a serial whose send fails is not tried again later
                    // in the same run.
                    jaFoi.Add(serial_number);

                    // Create a form data content
                    var values = new Dictionary<string, string>
                        {
                            { "type", json["type"].ToString() },
                            { "uuid", _id },
                            { "data", data }
                        };
                    // The API receives a form-urlencoded body with the fields type, uuid (the plan
                    // id) and data (the JSON of the device's fields).
                    var content = new FormUrlEncodedContent(values);

                    // Send some data
                    bool conseguiu = true;

                    try
                    {
                        HttpClient httpClient = new HttpClient(handler);
                        HttpResponseMessage response = await httpClient.PostAsync(p38 + "api/v1/dispositivo/legado/device", content);
                        // The response body is read and then discarded; only the status code is
                        // used.
                        await response.Content.ReadAsStringAsync();


                        // Only an exact 200 counts as sent. Other statuses leave the device to the
                        // next run without using the broker fallback.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            enviados.Add(json["updated_at"]);
                        }
                        else if (json["updated_at"] < pendente)
                        {
                            // pendente tracks the oldest updated_at among devices the API answered
                            // with a non-200 status, because nothing at or after it may be
                            // skipped.
                            pendente = json["updated_at"];
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown request (a network error or timeout, for example) is the only
                        // case that goes to the broker; the exception itself is not logged.
                        conseguiu = false;
                    }

                    if (!conseguiu)
                    {
                        //Mqtt
                        try
                        {
                            MQTTBroker mQTT = new MQTTBroker();
                            mQTT.sendMessage("welvaza/siv/local/cadastros/" + _id, JsonConvert.SerializeObject(values));
                            // A send that reaches the broker counts as sent for the watermark.
                            enviados.Add(json["updated_at"]);
                        }
                        catch (Exception ex)
                        {
                            // If the broker also fails, the loop stops and the watermark stays where
                            // it was, so the devices not handled yet are not skipped.
                            pendente = BsonMinKey.Value;
                            break;
                        }

                    }
                }

            }

            //Atualiza a data de sincronizacao dos dados
            if (enviados.Any(t => t < pendente))
            {
                // Example: updated_at T5 gets 200, T4 gets 500, T3 gets 200. Then pendente is T4,
                // and the only sent value below it is T3, so T3 is saved and the next run fetches
                // T4 and T5 again.
                device_sync = enviados.Where(t => t < pendente).Max().ToString();
            }
            // Written even when nothing changed, which stores the loaded value or the default.
            SaveData("syncDevicesSensorV", device_sync);
            _syncDevicesSensor = true;
        }

        /// <summary>
        /// Same flow and watermark rule as syncDevicesSensor, but for "volume" devices, with its
        /// own watermark file, its own busy flag and updated_at ordering.
        /// </summary>
        private async void syncDevicesIndicador(object sender, EventArgs e)
        {
            if (!_syncDevicesIndicador)
                return;
            _syncDevicesIndicador = false;

            string _id = "";
            try
            {
                _id = await getPlansId();
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
                _syncDevicesIndicador = true;
                return;
            }

            // Serials already handled in this run; later duplicates are skipped.
            List<string> jaFoi = new List<string>();

            #region Ultima sincronizacao devices

            string device_sync = "1970-02-05T14:07:03.608Z";

            try
            {
                // A missing file gives null, so the default watermark stays.
                string syncDevice = LoadData("syncDevicesIndicadorV");
                if (syncDevice != null)
                {
                    device_sync = syncDevice;
                }
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }

            #endregion

            var filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse("1970-02-05T14:07:03.608Z", null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);
            try
            {
                // Each run writes the watermark it is about to use into logs.txt.
                RegistrarLogs(device_sync);
                filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse(device_sync, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);
            }
            catch (Exception ex)
            {
                // On a parse failure, the default is logged and used instead of the error.
                RegistrarLogs("1970-02-05T14:07:03.608Z");
                filterTime = Builders<BsonDocument>.Filter.Gt("updated_at", DateTimeOffset.Parse("1970-02-05T14:07:03.608Z", null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime);
            }

            // Because the sort is by updated_at descending, the copy kept for a duplicated serial
            // is the most recently updated one.
            var sort = Builders<BsonDocument>.Sort.Descending("updated_at");
            var filterType = Builders<BsonDocument>.Filter.Eq<string>("type", "volume");
            var filter = Builders<BsonDocument>.Filter.And(filterTime,filterType);
            var documents = await devices.Find(filter).Sort(sort).ToListAsync();

            List<BsonValue> enviados = new List<BsonValue>();
            BsonValue pendente = BsonMaxKey.Value;

            foreach (BsonDocument json in documents)
            {
                await Task.Delay(500);

                string serial_number = json["serial_prefix"].ToString() + json["serial_number"].ToString();

                if (!jaFoi.Contains(serial_number))
                {
                    // Marked before the send, so a failing serial is not retried later in the same
                    // run.
                    jaFoi.Add(serial_number);

                    var parameters = new Dictionary<string, object>();

                    foreach (var element in json.Elements)

                    {
                        parameters[element.Name] = element.Value.ToString();

                    }

                    string data = parameters.ToJson();

                    // Create a form data content
                    var values = new Dictionary<string, string>
                    {
                        { "type", json["type"].ToString() },
                        { "uuid", _id },
                        { "data", data }
                    };
                    var content = new FormUrlEncodedContent(values);

                    // Send some data
                    bool conseguiu = true;

                    try
                    {
                        HttpClient httpClient = new HttpClient(handler);
                        HttpResponseMessage response = await httpClient.PostAsync(p38 + "api/v1/dispositivo/legado/device", content);
                        await response.Content.ReadAsStringAsync();


                        // Only an exact 200 counts as sent. Other statuses move pendente back so
                        // the device is fetched again next run.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            enviados.Add(json["updated_at"]);
                        }
                        else if (json["updated_at"] < pendente)
                        {
                            pendente = json["updated_at"];
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only a thrown request goes to the broker fallback.
                        conseguiu = false;
                    }

                    if (!conseguiu)
                    {
                        //Mqtt
                        try
                        {
                            MQTTBroker mQTT = new MQTTBroker();
                            mQTT.sendMessage("welvaza/siv/local/cadastros/" + _id, JsonConvert.SerializeObject(values));
                            enviados.Add(json["updated_at"]);
                        }
                        catch (Exception ex)
                        {
                            // If the broker also fails, the loop stops and the watermark stays where
                            // it was.
                            pendente = BsonMinKey.Value;
                            break;
                        }

                    }
                }

            }

            //Atualiza a data de sincronizacao dos dados
            if (enviados.Any(t => t < pendente))
            {
                // Same rule as in the sensor sync: the newest sent updated_at that is older than
                // every unsent one.
                device_sync = enviados.Where(t => t < pendente).Max().ToString();
            }
            // Saved on every completed run, even when unchanged.
            SaveData("syncDevicesIndicadorV", device_sync);
            _syncDevicesIndicador = true;
        }

        /// <summary>
        /// Both calls are async void and are not awaited, so refresh returns at once and the two
        /// run alongside each other and alongside later ticks.
        /// </summary>
        private void refresh(object sender, EventArgs e)
        {
            getBarrier();
            getDevices();
        }

        /// <summary>
        /// Sends the newest barrier, ordered by updated_at, on the vlink topic for the current plan
        /// id. Any failure, including missing fields, is logged and nothing is sent.
        /// </summary>
        private async void getBarrier()
        {
            try
            {
                var sort = Builders<BsonDocument>.Sort.Descending("updated_at");

                string _id = await getPlansId();

                var documents = await barriers.Find(x => true).Sort(sort).ToListAsync();
                VLink vL = new VLink();

                // With no barrier documents, vlink keeps an earlier run's document. On the very
                // first run it is null, so the field access below throws and is logged.
                foreach (BsonDocument json in documents)
                {
                    vlink = json;
                    break;
                }
                vL.st_online = 1;
                // Normalizes the serial: for example " bn 0123 " becomes "bn 0123 " in lowercase,
                // then " 0123 " without "bn", then "0123" after trimming, which gives "BN0123".
                vL.id_sn = "BN" + vlink["serial_number"].ToString().ToLower().Replace("bn", "").Trim();
                vL.name = vlink["name"].ToString();
                // The null check compares against the text a BSON null produces. Rounding goes
                // through "F2" text, so 12.3456 becomes 12.35, using the same culture for
                // formatting and parsing.
                if (vlink["fieldbus_voltage"].ToString() != "BsonNull")
                    vL.bus_v = double.Parse(vlink["fieldbus_voltage"].ToDouble().ToString("F2"));
                else
                    vL.bus_v = 0;

                if (vlink["fieldbus_current"].ToString() != "BsonNull")
                    vL.bus_i = double.Parse(vlink["fieldbus_current"].ToDouble().ToString("F2"));
                else
                    vL.bus_i = 0;
                // status must be integer text such as "2"; anything else throws and the barrier is
                // not sent.
                vL.st_legado = int.Parse(vlink["status"].ToString());
                MQTTBroker mQTT = new MQTTBroker();
                mQTT.sendMessage("welvaza/siv/local/vlink/" + _id, JsonConvert.SerializeObject(vL));
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        /// <summary>
        /// Loads every device and, for each one without deleted_at, sends either its latest volume
        /// reading or its sensor state. Both sends are started without being awaited.
        /// </summary>
        private async void getDevices()
        {
            try
            {
                var documents = await devices.Find(x => true).ToListAsync();
                ativos = documents;

                foreach (BsonDocument json in ativos)
                {
                    if (!json.Contains("deleted_at") && json["type"] != "sensor")
                    {
                        // A device without last_reading, full_volume or config.tank_type throws
                        // here; that is logged and the loop goes on.
                        try
                        {
                            // getReadings is not awaited, so this catch only sees failures
                            // building its arguments, such as a missing last_reading, full_volume
                            // or config.tank_type. Errors inside getReadings are logged there.
                            getReadings(json["last_reading"].ToString(), json["full_volume"].ToInt32(), json["config"]["tank_type"].ToInt32());
                        }
                        catch (Exception ex)
                        {
                            RegistrarErro(ex);
                        }
                        // The 1 s pause applies only to non-sensor devices; sensor sends are not
                        // paced.
                        await Task.Delay(1000);
                    }

                    if (!json.Contains("deleted_at") && json["type"] == "sensor")
                    {
                        sendSensor(json);
                    }
                }
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        /// <summary>
        /// Builds the sensor state for one device. status "1" means offline regardless of reading.
        /// A non-null last_reading sets st_drywet from its "dry" flag. A null last_reading means
        /// offline. A missing last_reading leaves the device online with st_drywet at its default.
        /// </summary>
        private async void sendSensor(BsonDocument json)
        {
            try
            {
                SensorVazamento s = new SensorVazamento();
                s.id_sn = json["serial_prefix"].ToString() + json["serial_number"].ToString();
                s.st_online = 1;

                if (json["status"].ToString() == "1")
                {
                    s.st_online = 0;
                }
                else if (json.Contains("last_reading"))
                {
                    if (json["last_reading"].ToString() != "BsonNull")
                        s.st_drywet = json["last_reading"]["dry"].ToString() == "true" ? 1 : 0;

                    else
                        s.st_online = 0;
                }

                MQTTBroker mQTT = new MQTTBroker();
                // Topic ends with prefix plus serial, so every device has its own topic.
                mQTT.sendMessage("welvaza/siv/local/dado/" + json["serial_prefix"].ToString() + json["serial_number"].ToString(), JsonConvert.SerializeObject(s));
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        /// <summary>
        /// Looks up the reading by ObjectId; nothing is sent when it does not exist. full_volume is
        /// accepted but not used.
        /// </summary>
        private async void getReadings(string _last_reading, int full_volume, int tank_type)
        {
            try
            {
                // _last_reading must be 24-character hex ObjectId text; anything else throws and
                // is logged.
                var filter = Builders<BsonDocument>.Filter.Eq("_id", ObjectId.Parse(_last_reading));
                BsonDocument json = await readings.Find(filter).FirstOrDefaultAsync();
                if (json != null)
                {
                    IndicadorVolume i = new IndicadorVolume();
                    i.id_sn = json["serial_prefix"].ToString() + json["serial_number"].ToString();
                    i.st_online = 1;

                    // Only two error texts are mapped. Any other error leaves the device online
                    // with st_erro at its default.
                    if (json.Contains("error"))
                    {
                        if (json["error"].ToString() == "Modbus exception 3")
                        {
                            i.st_online = 0;
                            i.st_erro = 0;
                        }
                        else if (json["error"].ToString() == "Modbus exception 4")
                        {
                            i.st_online = 1;
                            i.st_erro = 1;
                        }
                    }

                    // Tank type 4 needs liquid_level, and value is optional. Every other type
                    // needs value. A null required field marks the device offline, which can
                    // override the error mapping above. For example, exception 4 with a null value
                    // gives st_online 0 and st_erro 1.
                    if (tank_type == 4)
                    {
                        if (json["liquid_level"].ToString() != "BsonNull")
                        {
                            // The explicit BsonValue cast needs a stored 32-bit integer; a double
                            // or long throws, which is logged, and nothing is sent.
                            i.st_lvel = (int)json["liquid_level"];
                            if (json["value"].ToString() != "BsonNull")
                            {
                                i.st_volu = (int)json["value"];
                            }
                        }
                        else
                            i.st_online = 0;
                    }
                    else
                    {
                        if (json["value"].ToString() != "BsonNull")
                            i.st_volu = (int)json["value"];
                        else
                            i.st_online = 0;
                    }

                    MQTTBroker mQTT = new MQTTBroker();
                    mQTT.sendMessage("welvaza/siv/local/dado/" + json["serial_prefix"].ToString() + json["serial_number"].ToString(), JsonConvert.SerializeObject(i));
                }

            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        /// <summary>
        /// The key is used directly as a relative file name resolved against the process's current
        /// directory, so each key has its own file. A failed write is logged and the previous
        /// watermark stays in effect.
        /// </summary>
        public void SaveData(string key, string value)
        {
            try
            {
                // Salvar o valor em um arquivo ou outro meio persistente
                File.WriteAllText(key, value);
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
            
        }

        /// <summary>
        /// Returns null on any read failure. A missing file (the first run, for example) also
        /// writes an entry to logs.txt.
        /// </summary>
        public string LoadData(string key)
        {
            string valor = null;
            try
            {
               valor = File.ReadAllText(key);
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
            return valor;
        }

        /// <summary>
        /// Appends one timestamped line to the given file and passes its own failure to
        /// RegistrarErro.
        /// </summary>
        static void LogErro(string filePath, string mensagem)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine($"[{DateTime.Now}] - {mensagem}");
                }
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        /// <summary>
        /// Rewrites logs.txt with the new entry, keeping only the last 900 lines. Exceptions
        /// carrying the Portuguese-culture "not a valid DateTime" parse message are skipped
        /// entirely.
        /// </summary>
        private static void RegistrarErro(Exception ex)
        {
            try
            {
                // logs.txt has other writers; a write that still fails is dropped rather than
                // thrown out of the caller's catch block.
                lock (MQTTBroker.logLock)
                {
                    if ("Cadeia de caracteres não foi reconhecida como DateTime válido." != ex.Message)
                    {
                        // logs.txt sits in the application's base directory, not the current
                        // directory that SaveData and LoadData use.
                        string caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");
                        List<string> linhas = new List<string>();

                        // Lê as linhas antigas (se houver)
                        if (File.Exists(caminho))
                        {
                            linhas.AddRange(File.ReadAllLines(caminho));
                        }

                        // Adiciona a nova entrada
                        linhas.Add($"{DateTime.Now}: {ex.Message}");
                        linhas.Add($"{DateTime.Now}: {ex.StackTrace}");
                        linhas.Add("--------------------------------------");

                        // Se passou de 900, corta do início
                        while (linhas.Count > 900)
                        {
                            // Example: 899 existing lines plus 3 new ones make 902, so the first 2
                            // lines are removed. Trimming can cut an older entry in half at the
                            // top of the file.
                            linhas.RemoveAt(0);
                        }

                        // Sobrescreve o arquivo com as linhas ajustadas
                        File.WriteAllLines(caminho, linhas);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same 900-line rotation as RegistrarErro, but it records the inner exception's message,
        /// type and stack, plus Source, HResult and TargetSite.
        /// </summary>
        private static void RegistrarErroDetalhado(Exception ex)
        {
            try
            {
                string caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");
                List<string> linhas = new List<string>();

                // Lê as linhas antigas (se houver)
                if (File.Exists(caminho))
                {
                    linhas.AddRange(File.ReadAllLines(caminho));
                }

                // Adiciona a nova entrada
                linhas.Add($"{DateTime.Now}: {ex.Message}");
                // Writes the inner exception's full text, which is empty when there is none. The
                // separate detail lines follow only when it exists.
                linhas.Add($"{DateTime.Now}: {ex.InnerException}");
                if (ex.InnerException != null)
                {
                    linhas.Add($"{DateTime.Now}: {ex.InnerException.Message}");
                    linhas.Add($"{DateTime.Now}: {ex.InnerException.GetType().Name}");
                    linhas.Add($"{DateTime.Now}: {ex.InnerException.StackTrace}");
                }
                linhas.Add($"{DateTime.Now}: {ex.Source}");
                linhas.Add($"{DateTime.Now}: {ex.HResult}");
                linhas.Add($"{DateTime.Now}: {ex.TargetSite}");
                linhas.Add("--------------------------------------");


                // Se passou de 900, corta do início
                while (linhas.Count > 900)
                {
                    linhas.RemoveAt(0);
                }

                // Sobrescreve o arquivo com as linhas ajustadas
                File.WriteAllLines(caminho, linhas);
            }
            catch (Exception e)
            {
                // Nada
            }
        }

        /// <summary>
        /// Writes the response's status code and the string form of its Content object, using the
        /// same 900-line rotation.
        /// </summary>
        private static void RegistrarLog(HttpResponseMessage response)
        {
            try
            {
                string caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");
                List<string> linhas = new List<string>();

                // Lê as linhas antigas (se houver)
                if (File.Exists(caminho))
                {
                    linhas.AddRange(File.ReadAllLines(caminho));
                }

                // Adiciona a nova entrada
                linhas.Add($"{DateTime.Now}: {response.StatusCode}");
                linhas.Add($"{DateTime.Now}: {response.Content}");
                linhas.Add("--------------------------------------");

                // Se passou de 900, corta do início
                while (linhas.Count > 900)
                {
                    linhas.RemoveAt(0);
                }

                // Sobrescreve o arquivo com as linhas ajustadas
                File.WriteAllLines(caminho, linhas);
            }
            catch (Exception e)
            {
                // Nada
            }
        }


        /// <summary>
        /// Writes a free-text message between two separator lines, under the same lock and 900-line
        /// cap as RegistrarErro. Any failure is swallowed.
        /// </summary>
        private static void RegistrarLogs(string mensagem)
        {
            try
            {
                lock (MQTTBroker.logLock)
                {
                    string caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");
                    List<string> linhas = new List<string>();

                    // Lê as linhas antigas (se houver)
                    if (File.Exists(caminho))
                    {
                        linhas.AddRange(File.ReadAllLines(caminho));
                    }

                    // Adiciona a nova entrada
                    linhas.Add("--------------------------------------");
                    linhas.Add($"{DateTime.Now}: {mensagem}");
                    linhas.Add("--------------------------------------");


                    // Se passou de 900, corta do início
                    while (linhas.Count > 900)
                    {
                        linhas.RemoveAt(0);
                    }

                    // Sobrescreve o arquivo com as linhas ajustadas
                    File.WriteAllLines(caminho, linhas);
                }
            }
            catch (Exception e)
            {
                // Nada
            }
        }
    }
}
