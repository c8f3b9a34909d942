using ServiceByPassSIV4Local.Utils;
using System;
using Xunit;

namespace Tests
{
    public class MQTTBrokerTests
    {
        [Fact]
        public void SendMessageReachesTheBrokerOverTls()
        {
            using (var subscriber = new Subscriber())
            {
                string topic = "welvaza/test/" + Guid.NewGuid();
                new MQTTBroker().sendMessage(topic, "{\"version\":\"1-1\"}");
                Assert.Equal("{\"version\":\"1-1\"}", subscriber.Wait(topic));
            }
        }
    }
}
