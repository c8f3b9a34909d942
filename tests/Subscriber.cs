/*
 * Collects every line that mosquitto_sub prints for welvaza/# and lets tests wait, under a
 * monitor, for the first message whose topic, followed by a space, starts a line, so subtopics
 * never match. The constructor returns only after the SUBACK debug line, so anything published
 * afterwards is seen; Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Reads what reaches mosquitto: mosquitto_sub over TLS with the local CA and the code's credentials.
    /// </summary>
    public sealed class Subscriber : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Subscriber()
        {
            // stdbuf -oL line-buffers the output, so each message reaches OutputDataReceived at
            // once; -v prints "topic payload" and -d adds protocol lines such as SUBACK.
            process = Process.Start(new ProcessStartInfo("stdbuf", "-oL mosquitto_sub " +
                "-h mqtt.broker.example -p 8883 --cafile /etc/mosquitto/certs/ca.crt -u service-account -P <MQTT_PASSWORD> -t welvaza/# -v -d")
            { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.BeginOutputReadLine();
            if (Line(l => l.Contains("SUBACK"), 20) == null) throw new TimeoutException("mosquitto_sub did not subscribe");
        }

        /// <summary>The payload of the first message on the topic, or null when none comes in time.</summary>
        public string Wait(string topic, int seconds = 20) =>
            Line(l => l.StartsWith(topic + " "), seconds)?.Substring(topic.Length + 1);

        private string Line(Func<string, bool> match, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    // Lines are kept for good, so once an earlier message on a topic is there, a
                    // later one is never returned; null, which comes when output ends, is skipped.
                    string hit = lines.FirstOrDefault(l => l != null && match(l));
                    var left = until - DateTime.Now;
                    if (hit != null || left <= TimeSpan.Zero) return hit;
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Dispose() => process.Kill();
    }
}
