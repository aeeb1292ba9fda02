/*
 * Runs the event store end to end. It opens an ESEventStore on the URI given as the first
 * argument, or on a local default, and saves events for two new loans. It then prints the first
 * loan's event class names and every loan ID. Last, it rebuilds each loan through
 * GenericEventStoreRepository and prints its balance. Loan folds its events through one Apply
 * method per event class, which Aggregate.ApplyEvents picks by each event's runtime type.
 */
using System;
using System.Threading.Tasks;
using Common.CQRS.Base;
using Common.CQRS.Extensions;
using Common.EventStore;

namespace Example
{
    public class LoanOpened : DomainEvent
    {
        public decimal Amount { get; set; }
    }

    public class LoanRepaid : DomainEvent
    {
        public decimal Amount { get; set; }
    }

    public class Loan : Aggregate<Loan>
    {
        public Guid ID { get; private set; }
        public decimal Balance { get; private set; }

        public void Apply(LoanOpened e)
        {
            ID = e.ID;
            Balance = e.Amount;
        }

        public void Apply(LoanRepaid e) => Balance -= e.Amount;
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var store = new ESEventStore(args.Length > 0 ? args[0] : "tcp://localhost:1113", new[] { typeof(Program).Assembly });
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            // Both loans are new, so 0 events have been loaded for each; rebuilt, the first loan's
            // balance is 1000 - 250 = 750 and the second loan's is 500.
            await store.SaveEventsFor<Loan>(first, 0, new DomainEvent[] { new LoanOpened { ID = first, Amount = 1000 }, new LoanRepaid { ID = first, Amount = 250 } });
            await store.SaveEventsFor<Loan>(second, 0, new DomainEvent[] { new LoanOpened { ID = second, Amount = 500 } });

            var events = await store.LoadEventsFor<Loan>(first);
            Console.WriteLine($"Events of loan {first}: {events.GetCSVListOfDomainEventNames()}");
            Console.WriteLine($"Loan IDs: {string.Join(", ", await store.GetIDListOf<Loan>())}");
            foreach (var loan in await new GenericEventStoreRepository<Loan>(store).GetAll())
            {
                Console.WriteLine($"Loan {loan.ID}: balance {loan.Balance}");
            }
        }
    }
}
