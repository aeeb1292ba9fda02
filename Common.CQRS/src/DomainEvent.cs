using System;

namespace Common.CQRS.Base
{
    /// <summary>
    /// Base class of every event. ID names the record that the event belongs to.
    /// </summary>
    public abstract class DomainEvent
    {
        public Guid ID { get; set; }

        public DateTime Created { get; set; }
    }
}
