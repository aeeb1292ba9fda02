using System.Collections.Generic;

namespace Common.CQRS.Base
{
    /// <summary>
    /// Base class of every record. The concrete record writes one public Apply method per event class.
    /// </summary>
    public abstract class Aggregate<TAggregate> where TAggregate : Aggregate<TAggregate>
    {
        public void ApplyEvents(IEnumerable<DomainEvent> events)
        {
            // Each event goes to the Apply method for its runtime type.
            foreach (dynamic e in events)
            {
                ((dynamic)this).Apply(e);
            }
        }
    }
}
