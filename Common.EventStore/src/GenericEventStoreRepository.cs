/*
 * Rebuilds all aggregates of one type from an IEventStore. It fetches the list of ID strings,
 * loads each ID's events one after another and replays them on a new instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.CQRS.Base;
using Common.CQRS.CQRS;
using Common.Support.Extensions;

namespace Common.EventStore
{
    public class GenericEventStoreRepository<TAggregate> where TAggregate : Aggregate<TAggregate>, new()
    {
        private readonly IEventStore _eventStore;

        public GenericEventStoreRepository(IEventStore eventStore)
        {
            _eventStore = eventStore;
        }

        public async Task<IEnumerable<TAggregate>> GetAll()
        {
            var aggregateIDs = await _eventStore.GetIDListOf<TAggregate>();
            var aggregates = new List<TAggregate>();

            foreach (var key in aggregateIDs)
            {
                var events = (await _eventStore.LoadEventsFor<TAggregate>(key.ToGuid())).ToArray();
                // IDs whose streams hold no events are left out of the result rather than returned
                // as empty aggregates.
                if (events.Length > 0)
                {
                    var aggregate = new TAggregate();
                    aggregate.ApplyEvents(events);
                    aggregates.Add(aggregate);
                }
            }
            return aggregates;
        }
    }
}
