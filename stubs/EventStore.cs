// Stand-in for the EventStore client API and its server, neither of which can be had here. It keeps
// the streams in memory: one store per URI, shared by every connection created for that URI in this
// process. It also does the deployment's server projection: when a stream "<Type>-<id>" is first
// written, a link event "0@<Type>-<id>" is appended to the stream named by the plural of <Type>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace EventStore.ClientAPI
{
    public static class ExpectedVersion
    {
        public const long NoStream = -1;
        public const long Any = -2;
    }

    public class WrongExpectedVersionException : Exception
    {
        public WrongExpectedVersionException(string message) : base(message)
        {
        }
    }

    public class ConnectionSettings
    {
        public static ConnectionSettingsBuilder Create() => new ConnectionSettingsBuilder();
    }

    /// <summary>
    /// Retrying, reconnecting and logging have nothing to do in memory.
    /// </summary>
    public class ConnectionSettingsBuilder
    {
        public ConnectionSettingsBuilder KeepRetrying() => this;

        public ConnectionSettingsBuilder KeepReconnecting() => this;

        public ConnectionSettingsBuilder EnableVerboseLogging() => this;

        public ConnectionSettings Build() => new ConnectionSettings();
    }

    public class EventData
    {
        internal readonly string Type;
        internal readonly byte[] Data;

        /// <summary>
        /// eventId, isJson and metadata are dropped in this stub, while the client's EventData
        /// keeps all of its arguments.
        /// </summary>
        public EventData(Guid eventId, string type, bool isJson, byte[] data, byte[] metadata)
        {
            Type = type;
            Data = data;
        }
    }

    public class StoredEvent
    {
        internal StoredEvent(string eventType, byte[] data)
        {
            EventType = eventType;
            Data = data;
            Created = DateTime.UtcNow;
        }

        public string EventType { get; }
        public byte[] Data { get; }
        public DateTime Created { get; }
    }

    public class StreamEntry
    {
        internal StreamEntry(StoredEvent e) => Event = e;

        public StoredEvent Event { get; }
    }

    public class StreamEventsSlice
    {
        internal StreamEventsSlice(StreamEntry[] events, long nextEventNumber, bool isEndOfStream)
        {
            Events = events;
            NextEventNumber = nextEventNumber;
            IsEndOfStream = isEndOfStream;
        }

        public StreamEntry[] Events { get; }
        public long NextEventNumber { get; }
        public bool IsEndOfStream { get; }
    }

    public interface IEventStoreConnection
    {
        Task ConnectAsync();

        Task<StreamEventsSlice> ReadStreamEventsForwardAsync(string stream, long start, int count, bool resolveLinkTos);

        Task AppendToStreamAsync(string stream, long expectedVersion, IEnumerable<EventData> events);

        Task DeleteStreamAsync(string stream, long expectedVersion, bool hardDelete);
    }

    public static class EventStoreConnection
    {
        private static readonly ConcurrentDictionary<Uri, Dictionary<string, List<StoredEvent>>> Stores = new ConcurrentDictionary<Uri, Dictionary<string, List<StoredEvent>>>();

        public static IEventStoreConnection Create(ConnectionSettings settings, Uri uri) => new InMemoryConnection(Stores.GetOrAdd(uri, _ => new Dictionary<string, List<StoredEvent>>()));
    }

    internal class InMemoryConnection : IEventStoreConnection
    {
        private readonly Dictionary<string, List<StoredEvent>> _streams;

        internal InMemoryConnection(Dictionary<string, List<StoredEvent>> streams) => _streams = streams;

        /// <summary>
        /// Completes at once without connecting anywhere, unlike the client, which opens a
        /// connection to the server.
        /// </summary>
        public Task ConnectAsync() => Task.CompletedTask;

        /// <summary>
        /// resolveLinkTos is ignored, so a list stream's link events come back as stored, with type
        /// "link" and data "0@&lt;stream&gt;". The real client, given true, returns the linked
        /// events in their place.
        /// </summary>
        public Task<StreamEventsSlice> ReadStreamEventsForwardAsync(string stream, long start, int count, bool resolveLinkTos)
        {
            lock (_streams)
            {
                var events = _streams.TryGetValue(stream, out var list) ? list : new List<StoredEvent>();
                var page = events.Skip((int)start).Take(count).Select(e => new StreamEntry(e)).ToArray();
                var next = start + page.Length;
                return Task.FromResult(new StreamEventsSlice(page, next, next >= events.Count));
            }
        }

        public Task AppendToStreamAsync(string stream, long expectedVersion, IEnumerable<EventData> events)
        {
            lock (_streams)
            {
                CheckVersion(stream, expectedVersion);
                if (!_streams.TryGetValue(stream, out var list))
                {
                    _streams[stream] = list = new List<StoredEvent>();
                    AddLink(stream);
                }
                list.AddRange(events.Select(e => new StoredEvent(e.Type, e.Data)));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// hardDelete is ignored and the stream is simply removed, so it can be written again from
        /// NoStream, whereas a hard delete on the server bars that stream from reuse. The link to
        /// the stream stays in its list stream.
        /// </summary>
        public Task DeleteStreamAsync(string stream, long expectedVersion, bool hardDelete)
        {
            lock (_streams)
            {
                CheckVersion(stream, expectedVersion);
                _streams.Remove(stream);
            }
            return Task.CompletedTask;
        }

        private void CheckVersion(string stream, long expectedVersion)
        {
            var lastEventNumber = _streams.TryGetValue(stream, out var list) ? list.Count - 1 : ExpectedVersion.NoStream;
            if (expectedVersion != ExpectedVersion.Any && expectedVersion != lastEventNumber)
            {
                throw new WrongExpectedVersionException($"Stream {stream} is at version {lastEventNumber}, not {expectedVersion}");
            }
        }

        private void AddLink(string stream)
        {
            var delimiter = stream.IndexOf('-');
            if (delimiter < 0)
            {
                return;
            }
            var listStream = PluralizeService.Core.PluralizationProvider.Pluralize(stream.Substring(0, delimiter));
            if (!_streams.TryGetValue(listStream, out var links))
            {
                _streams[listStream] = links = new List<StoredEvent>();
            }
            links.Add(new StoredEvent("link", Encoding.UTF8.GetBytes("0@" + stream)));
        }
    }
}
