/*
 * Metric-update event that adds a topic and record text to the base fields, plus the callback
 * signature for delivering programmer events.
 */
using System;
using System.Runtime.Serialization;
using AlbeRo.LumenX.LxEvents.Enumerations;

namespace AlbeRo.LumenX.LxEvents
{
    [DataContract]
    public class LumenXMqttEvent : LumenXEvent
    {

        [DataMember] public string Topic { get; set; }

        [DataMember] public string Record { get; set; }

        public LumenXMqttEvent()
        {
            // Each instance starts as ProgrammerMetricUpdate.
            this.EventType = LumenXEventTypes.ProgrammerMetricUpdate;
            this.EventSourceIP = "-";
            this.EventTime = DateTime.Now;
            this.Topic = string.Empty;
            this.Record = string.Empty;
        }

    }

    public delegate void ProgrammerEventHandler(LumenXEvent e);
}
