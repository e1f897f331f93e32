/*
 * Base data contract for programmer events, carrying kind, source address and time; its KnownType
 * hook finds subclasses by reflection so the serializer accepts derived events through this type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using AlbeRo.LumenX.LxEvents.Enumerations;

namespace AlbeRo.LumenX.LxEvents
{
    /// <summary>
    /// DTO for programmer events (insert, remove, and status)
    /// </summary>
    [DataContract]
    [KnownType("GetKnownTypes")]
    public class LumenXEvent
    {
        private static IEnumerable<Type> GetKnownTypes()
        {
            var types = new List<Type>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                // Collects subclasses from every assembly loaded at call time, so LumenXMqttEvent
                // needs no explicit listing.
                types.AddRange(GetLoadableTypes(assembly).Where(type => type?.IsSubclassOf(typeof(LumenXEvent)) ?? true));
            }

            return types;
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // A partly loadable assembly still yields the types that loaded; null slots for
                // failed ones are dropped.
                return e.Types.Where(t => t != null);
            }
        }

        [DataMember] public LumenXEventTypes EventType { get; set; }

        [DataMember] public string EventSourceIP { get; set; }

        [DataMember] public DateTime EventTime { get; set; }

        public LumenXEvent()
        {
            // "-" marks an unknown source; time is local clock at construction.
            this.EventSourceIP = "-";
            this.EventTime = DateTime.Now;
        }
    }
}
