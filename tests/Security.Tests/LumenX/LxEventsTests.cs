/*
 * Checks that an MQTT event subclass survives a DataContractSerializer round trip made against the
 * base event type. It also checks that the event reaches a ProgrammerEventHandler delegate as its
 * derived type, with every field intact.
 */
using System.IO;
using System.Runtime.Serialization;
using AlbeRo.LumenX.LxEvents;
using AlbeRo.LumenX.LxEvents.Enumerations;
using Xunit;

namespace Security.Tests.LumenX
{
    public class LxEventsTests
    {
        [Fact]
        public void DerivedEventsRoundTripThroughTheBaseContract()
        {
            var sent = new LumenXMqttEvent { Topic = "lumenx/metrics", Record = "{\"duts\":8}", EventSourceIP = "127.0.0.1" };
            // The serializer is built for the base type, so writing and reading a derived instance
            // only works when that type is a known type of the base contract.
            var serializer = new DataContractSerializer(typeof(LumenXEvent));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, sent);
            // Rewinds the stream so ReadObject starts at the first byte written instead of at the
            // end.
            stream.Position = 0;

            LumenXEvent received = null;
            ProgrammerEventHandler handler = e => received = e;
            handler((LumenXEvent)serializer.ReadObject(stream));

            var mqtt = Assert.IsType<LumenXMqttEvent>(received);
            // The test never sets EventType, so this value comes from the subclass itself.
            Assert.Equal(LumenXEventTypes.ProgrammerMetricUpdate, mqtt.EventType);
            Assert.Equal("lumenx/metrics", mqtt.Topic);
            Assert.Equal("{\"duts\":8}", mqtt.Record);
            Assert.Equal("127.0.0.1", mqtt.EventSourceIP);
            Assert.Equal(sent.EventTime, mqtt.EventTime);
        }
    }
}
