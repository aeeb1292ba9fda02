/*
 * Stores and reads domain events through the EventStore client. Each aggregate's events live in a
 * stream named "{TypeName}-{Guid}". Each event is written as UTF-8 JSON, with its full CLR type
 * name as the event type. Every public method calls Connect first, so all of them share one lazily
 * opened connection. Reading looks up event type names in the supplied assemblies and stamps each
 * event with the store's recorded creation time. Listing IDs reads a separate stream, named by the
 * pluralized aggregate type name, and takes an ID from each event's data text.
 */
using Common.CQRS.Base;
using Common.CQRS.CQRS;
using Common.Support.Extensions;
using EventStore.ClientAPI;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity.Design.PluralizationServices;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Common.EventStore
{
    public class ESEventStore : IEventStore
    {
        private const string CATEGORY_DELIMITER = "-";

        /// <summary>
        /// Null until the first Connect, then reused by every later call on this instance.
        /// </summary>
        private IEventStoreConnection _conn;
        private readonly PluralizationService _pluralizationService;
        private readonly Assembly[] _typeLookupAssemblies;
        private readonly Uri _connectionUri;
        private readonly ConnectionSettings _connectionSettings;

        public ESEventStore(string eventStoreConnectionString, Assembly[] typeLookupAssemblies)
        {         
            _connectionUri = new Uri(eventStoreConnectionString);
            // The client keeps retrying operations and reconnecting, so connection problems do not
            // fail calls straight away.
            _connectionSettings = ConnectionSettings.Create()
                .KeepRetrying()
                .KeepReconnecting()
                .EnableVerboseLogging()
                .Build();
            // Used only to name the ID list stream, e.g. "Order" becomes "Orders".
            _pluralizationService = PluralizationService.CreateService(CultureInfo.GetCultureInfo("en-US"));
            _typeLookupAssemblies = typeLookupAssemblies;
        }

        private async Task Connect()
        {
            // The connection is created and opened once; later calls skip this block.
            if (_conn == null)
            {
                _conn = EventStoreConnection.Create(_connectionSettings, _connectionUri);
                await _conn.ConnectAsync();
            }
        }

        /// <summary>
        /// Reads the pluralized stream, e.g. "Orders" for Order, and turns each event's UTF-8 data
        /// text into an ID string.
        /// </summary>
        public async Task<IEnumerable<string>> GetIDListOf<TAggregate>()
        {
            var aggregateTypeName = typeof(TAggregate).Name;
            var streamID = _pluralizationService.Pluralize(aggregateTypeName);
            var ids = new List<string>();
            long nextSliceStart = 0L;
            await Connect();
            StreamEventsSlice eventsSlice;
            // Reads the ID list stream in pages of 4000 until its end.
            do
            {
                eventsSlice = await _conn.ReadStreamEventsForwardAsync(streamID, nextSliceStart, 4000, false);
                // Example: data text "0@Order-abc" keeps "Order-abc" after the "@", then drops
                // "Order-", giving "abc".
                ids.AddRange(eventsSlice.Events.Select(e => GetAggregateIDFromEventName(Encoding.UTF8.GetString(e.Event.Data), aggregateTypeName)));
                // The next page starts where this one ended.
                nextSliceStart = eventsSlice.NextEventNumber;
            } while (!eventsSlice.IsEndOfStream);
            return ids;
        }

        /// <summary>
        /// Rejects the default Guid, then reads the stream "{Type}-{id}" in pages of 200 and
        /// deserializes each event in stream order.
        /// </summary>
        public async Task<IEnumerable<DomainEvent>> LoadEventsFor<TAggregate>(Guid id)
        {
            if (id == default(Guid))
            {
                throw new ArgumentException("ID provided was invalid (default(Guid)).");
            }

            long nextSliceStart = 0L;
            var streamID = typeof(TAggregate).Name + CATEGORY_DELIMITER + id;
            var events = new List<DomainEvent>();

            await Connect();
            
            StreamEventsSlice currentSlice;
            do
            {
                currentSlice = await _conn.ReadStreamEventsForwardAsync(streamID, nextSliceStart, 200, false);
                var eventRecords = currentSlice.Events.Select(e => Deserialize(e.Event.EventType, e.Event.Data, e.Event.Created));
                events.AddRange(eventRecords);
                nextSliceStart = currentSlice.NextEventNumber;

            } while (!currentSlice.IsEndOfStream);

            return events;
        }

        /// <summary>
        /// The stream is named from the ID property of the first event, not from the id argument.
        /// The id argument is only checked for being non-default.
        /// </summary>
        public async Task SaveEventsFor<TAggregate>(Guid id, int eventsLoaded, DomainEvent[] newEvents)
        {
            if (id == default(Guid))
            {
                throw new ArgumentException("ID provided was invalid (default(Guid)).");
            }

            // An empty array returns before connecting, so nothing is written.
            if (!newEvents.Any())
            {
                return;
            }

            var aggregateId = GetAggregateIdFromEvent(newEvents[0]);
            var streamID = typeof(TAggregate).Name + CATEGORY_DELIMITER + aggregateId;

            await Connect();

            // Every event must report the first event's ID. The check runs before the append, so a
            // mismatch writes nothing.
            foreach (var e in newEvents)
            {
                if (GetAggregateIdFromEvent(e) != aggregateId)
                {
                    throw new InvalidOperationException("Cannot save events reporting inconsistent aggregate IDs");
                }
            }

            // Event numbers start at 0. With eventsLoaded 0 the stream must not exist yet. With
            // eventsLoaded 5 the last stored event must be number 4, or the append fails.
            var expectedVersion = eventsLoaded == 0 ? ExpectedVersion.NoStream : (eventsLoaded - 1);

            // Each record gets a fresh Guid and no metadata. Deserialize later looks up the full
            // type name.
            var eventData = newEvents.Select(e => new EventData(Guid.NewGuid(), e.GetType().FullName, false, Serialize(e), null));
            await _conn.AppendToStreamAsync(streamID, expectedVersion, eventData);
        }

        public async Task DeleteAllEventsFor<TAggregate>(Guid id, int expectedVersion)
        {
            if (id == default(Guid))
            {
                throw new ArgumentException("ID provided was invalid (default(Guid)).");
            }
            var streamID = typeof(TAggregate).Name + CATEGORY_DELIMITER + id;

            await Connect();

            // A soft delete (hardDelete false), checked against expectedVersion.
            await _conn.DeleteStreamAsync(streamID, expectedVersion, false);
        }

        private byte[] Serialize(object obj)
        {
            var jsonData = JsonConvert.SerializeObject(obj);            
            return Encoding.UTF8.GetBytes(jsonData);
        }

        private DomainEvent Deserialize(string typeName, byte[] data, DateTime created)
        {
            var type = GetTypeFromFullName(typeName);
            // Throws if the JSON yields null or an object that is not a DomainEvent.
            if (!(JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type) is DomainEvent raisedEvent))
            {
                throw new Exception("An invalid event was detected.");
            }
            // Replaces any Created value from the JSON with the time the store recorded.
            raisedEvent.Created = created;
            return raisedEvent;
        }

        /// <summary>
        /// Searches the assemblies in the order given and returns the first match. Throws if no
        /// assembly has the type.
        /// </summary>
        private Type GetTypeFromFullName(string fullClassName)
        {
            foreach (var assembly in _typeLookupAssemblies)
            {
                var type = assembly.GetType(fullClassName, throwOnError: false);
                if (type != null)
                {
                    return type;
                }
            }
            throw new Exception($"Type {fullClassName} was not found in any specified assemblies");
        }

        private Guid GetAggregateIdFromEvent(object e)
        {
            // Reads the public ID property by reflection. The cast below throws if that property
            // is not a Guid.
            PropertyInfo aggregateIDProp = e.GetType().GetProperty("ID");
            if (aggregateIDProp == null)
            {
                throw new Exception("Event type " + e.GetType().Name + " is missing an ID field");
            }
            return (Guid)aggregateIDProp.GetValue(e);
        }

        private string GetAggregateIDFromEventName(string eventName, string aggregateTypeName)
        {
            // Keeps the text after the first "@", or the whole string when there is none, since -1
            // + 1 is 0. It then removes every "{Type}-" occurrence.
            return eventName.Substring(eventName.IndexOf("@", StringComparison.Ordinal) + 1).Replace(aggregateTypeName + "-", "");
        }
    }
}
