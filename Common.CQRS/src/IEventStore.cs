/*
 * Keeps each record type's events by record ID: lists the IDs, loads a record's events, appends
 * new ones after a count already loaded, and deletes them all against an expected version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.CQRS.Base;

namespace Common.CQRS.CQRS
{
    public interface IEventStore
    {
        Task<IEnumerable<string>> GetIDListOf<TAggregate>();

        Task<IEnumerable<DomainEvent>> LoadEventsFor<TAggregate>(Guid id);

        Task SaveEventsFor<TAggregate>(Guid id, int eventsLoaded, DomainEvent[] newEvents);

        Task DeleteAllEventsFor<TAggregate>(Guid id, int expectedVersion);
    }
}
