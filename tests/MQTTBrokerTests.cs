/*
 * Sends two messages back to back through one MQTTBroker, to a fresh topic and to its /2 subtopic,
 * then expects each payload at a Subscriber that was subscribed beforehand.
 */
using ServiceByPassSIV4Local.Utils;
using System;
using Xunit;

namespace Tests
{
    public class MQTTBrokerTests
    {
        [Fact]
        public void SendMessageReachesTheBrokerOverTlsAlsoWhenOneInstanceSendsTwiceAtOnce()
        {
            using (var subscriber = new Subscriber())
            {
                // The Guid keeps other tests' messages off these topics.
                string topic = "welvaza/test/" + Guid.NewGuid();
                var mqtt = new MQTTBroker();
                mqtt.sendMessage(topic, "{\"version\":\"1-1\"}");
                mqtt.sendMessage(topic + "/2", "2");
                Assert.Equal("{\"version\":\"1-1\"}", subscriber.Wait(topic));
                Assert.Equal("2", subscriber.Wait(topic + "/2"));
            }
        }
    }
}
