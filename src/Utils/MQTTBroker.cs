using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Formatter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;

namespace ServiceByPassSIV4Local.Utils
{
    internal class MQTTBroker
    {
        private string broker = "mqtt.broker.example";
        private int port = 8883; // 8883
        // A new id for every connection: two sends of one instance at once must not take over
        // each other's session.
        private string clientId => Guid.NewGuid().ToString();
        private string username = "service-account";
        private string password = "<MQTT_PASSWORD>";

        // Guards logs.txt, which Service1 writes too: each writer reads the whole file and writes
        // it back.
        internal static readonly object logLock = new object();

        /// <summary>
        /// async void means callers cannot await or observe failure; every exception must be caught
        /// here, or it would escape onto the thread pool.
        /// </summary>
        public async void sendMessage(string topic, string message)
        {
            try
            {
                // A new client and connection are built for every message, so each publish pays a
                // full TLS connect and disconnect.
                var factory = new MqttFactory();
                var mqttClient = factory.CreateMqttClient();

                var options = new MqttClientOptionsBuilder()
                .WithTcpServer(broker, port)
                .WithCredentials(username, password)
                .WithClientId(clientId)
                .WithCleanSession(true)
                .WithTlsOptions(new MqttClientTlsOptions
                {
                    UseTls = true,
                    AllowUntrustedCertificates = false,
                    IgnoreCertificateChainErrors = false,
                    IgnoreCertificateRevocationErrors = false
                })
                .Build();

                // If the connect fails, the catch only logs and the message is dropped without any
                // retry.
                await mqttClient.ConnectAsync(options);

                var applicationMessage = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(message)
                    .Build();

                await mqttClient.PublishAsync(applicationMessage);
                // Disconnect is skipped when publish throws, so the client is left to be collected
                // without a clean close.
                await mqttClient.DisconnectAsync();
            }
            catch (Exception ex)
            {
                RegistrarErro(ex);
            }
        }

        private static void RegistrarErro(Exception ex)
        {
            try
            {
                lock (logLock)
                {
                    // Errors carrying exactly this message text are never logged; any other wording,
                    // including other languages, still is.
                    if ("Cadeia de caracteres não foi reconhecida como DateTime válido." != ex.Message)
                    {
                        // Criar o caminho completo para o arquivo de log
                        string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs.txt");

                        // Criar uma lista para armazenar o conteúdo existente do arquivo (limitado a 900 linhas)
                        List<string> existingLogContent = new List<string>();
                        if (File.Exists(logFilePath))
                        {
                            // The whole file is read and rewritten on each error, so logging cost
                            // grows with the file, up to the cap.
                            existingLogContent.AddRange(File.ReadAllLines(logFilePath));
                        }

                        // Adicionar registro de log ao final da lista
                        existingLogContent.Add($"{DateTime.Now}: {ex.Message}");
                        // Each error adds three lines, so 900 lines hold about 300 errors.
                        existingLogContent.Add($"{DateTime.Now}: {ex.StackTrace}");
                        existingLogContent.Add("--------------------------------------");

                        // Garantir que a lista não exceda o número máximo de linhas (900)
                        while (existingLogContent.Count > 900)
                        {
                            // Drops the oldest lines first, keeping only the newest 900.
                            existingLogContent.RemoveAt(0);
                        }

                        // Escrever a lista de volta no arquivo
                        File.WriteAllLines(logFilePath, existingLogContent);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
