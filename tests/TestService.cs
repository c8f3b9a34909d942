using MongoDB.Bson;
using MongoStub;
using ServiceByPassSIV4Local;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

// Every test moves the process's working folder, where Service1 reads config.json and keeps its watermarks.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Service1 started by its own OnStart, with a config.json that points at a database stand-in holding
    /// the test's documents. Its timers are stopped at once, and a test fires each handler itself.
    /// </summary>
    public class TestService : Service1
    {
        public static readonly string Work = Path.Combine(Path.GetTempPath(), "siv-tests");

        /// <summary>The error log, in the AppDomain's base folder: here the test host's folder.</summary>
        public static readonly string Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");

        public TestService(string data)
        {
            Data = BsonDocument.Parse(data);
            Configure(Work, Data);
            Environment.CurrentDirectory = Work;
            OnStart(null);
            foreach (var timer in typeof(Service1).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(System.Timers.Timer)))
                ((System.Timers.Timer)timer.GetValue(this)).Stop();
        }

        /// <summary>The database's collections, which the test may change between handler runs.</summary>
        public BsonDocument Data { get; }

        public void Fire(string handler) =>
            typeof(Service1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, null });

        /// <summary>Starts a database stand-in with the documents and points the folder's config.json at it.</summary>
        public static void Configure(string folder, BsonDocument data)
        {
            string resources = Directory.CreateDirectory(Path.Combine(folder, "WELVAZA", "SIV", "resources")).FullName;
            File.WriteAllText(Path.Combine(resources, "config.json"), "{\"mongoose\": {\"port\": " + new MongoServer(data).Port + "}}");
        }

        public static bool Eventually(Func<bool> condition, int seconds = 20)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                if (DateTime.Now > until) return false;
            return true;
        }

        public static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
