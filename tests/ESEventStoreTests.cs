/*
 * Exercises ESEventStore against the in-memory stub. Each test opens a store on a URI made unique
 * by a new Guid. The tests cover event classes and order surviving a round trip, the version and
 * ID checks on save and delete, paging on load and on ID listing, failed type lookup, and
 * rebuilding records through GenericEventStoreRepository.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common.CQRS.Base;
using Common.EventStore;
using EventStore.ClientAPI;
using Example;
using Xunit;

namespace Common.Tests
{
    public class ESEventStoreTests
    {
        /// <summary>
        /// With no assemblies given, it searches the example's assembly, which holds Loan and its
        /// events.
        /// </summary>
        private static ESEventStore NewStore(params Assembly[] typeLookupAssemblies) =>
            new ESEventStore($"tcp://localhost:1113/{Guid.NewGuid()}", typeLookupAssemblies.Length > 0 ? typeLookupAssemblies : new[] { typeof(Loan).Assembly });

        /// <summary>
        /// Amounts run 0, 1, …, count - 1, so the load order can be checked against them.
        /// </summary>
        private static DomainEvent[] Repaid(Guid id, int count) => Enumerable.Range(0, count).Select(i => new LoanRepaid { ID = id, Amount = i }).ToArray();

        [Fact]
        public async Task SavedEventsLoadInOrderAsTheirOwnClassesWithCreatedFromTheStore()
        {
            var store = NewStore();
            var id = Guid.NewGuid();
            var before = DateTime.UtcNow;
            // The MinValue in Created must not survive: the assertion below expects the store's
            // own write time, which is no earlier than before.
            await store.SaveEventsFor<Loan>(id, 0, new DomainEvent[] { new LoanOpened { ID = id, Amount = 100, Created = DateTime.MinValue }, new LoanRepaid { ID = id, Amount = 40 } });

            var events = (await store.LoadEventsFor<Loan>(id)).ToArray();

            Assert.Equal(100, Assert.IsType<LoanOpened>(events[0]).Amount);
            Assert.Equal(40, Assert.IsType<LoanRepaid>(events[1]).Amount);
            Assert.All(events, e => Assert.True(e.Created >= before));
        }

        [Fact]
        public async Task SaveRefusesStaleOrMixedBatchesAndEmptyIDsAndIgnoresEmptyBatches()
        {
            var store = NewStore();
            var id = Guid.NewGuid();
            await store.SaveEventsFor<Loan>(id, 0, Repaid(id, 1));

            // The stream already holds one event, so a save claiming 0 loaded is stale.
            await Assert.ThrowsAsync<WrongExpectedVersionException>(() => store.SaveEventsFor<Loan>(id, 0, Repaid(id, 1)));
            // The count of 1 is right, but the batch carries two different record IDs.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveEventsFor<Loan>(id, 1, Repaid(id, 1).Concat(Repaid(Guid.NewGuid(), 1)).ToArray()));
            await Assert.ThrowsAsync<ArgumentException>(() => store.SaveEventsFor<Loan>(Guid.Empty, 1, Repaid(id, 1)));
            // An empty batch passes even with a count of 5 that matches nothing, and it writes
            // nothing.
            await store.SaveEventsFor<Loan>(id, 5, new DomainEvent[0]);
            await store.SaveEventsFor<Loan>(id, 1, Repaid(id, 1));

            // This counts one event from the first save and one from the last; the refused and
            // empty batches added none.
            Assert.Equal(2, (await store.LoadEventsFor<Loan>(id)).Count());
        }

        [Fact]
        public async Task LoadReadsPastOnePageOf200()
        {
            var store = NewStore();
            var id = Guid.NewGuid();
            // 201 events are one more than a page of 200, so the load must read a second page.
            await store.SaveEventsFor<Loan>(id, 0, Repaid(id, 201));

            var events = (await store.LoadEventsFor<Loan>(id)).Cast<LoanRepaid>().ToArray();

            Assert.Equal(Enumerable.Range(0, 201).Select(i => (decimal)i), events.Select(e => e.Amount));
        }

        [Fact]
        public async Task LoadThrowsForATypeThatNoLookupAssemblyHolds()
        {
            // Only the library assembly is searched, and it lacks the example's event classes.
            var store = NewStore(typeof(DomainEvent).Assembly);
            var id = Guid.NewGuid();
            await store.SaveEventsFor<Loan>(id, 0, Repaid(id, 1));

            var error = await Assert.ThrowsAsync<Exception>(() => store.LoadEventsFor<Loan>(id));
            Assert.Equal($"Type {typeof(LoanRepaid).FullName} was not found in any specified assemblies", error.Message);
        }

        [Fact]
        public async Task ListsTheIDsOfATypesRecords()
        {
            var store = NewStore();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            await store.SaveEventsFor<Loan>(first, 0, Repaid(first, 1));
            await store.SaveEventsFor<Loan>(second, 0, Repaid(second, 1));

            // IDs come back as strings, in the order their records were first saved.
            Assert.Equal(new[] { first.ToString(), second.ToString() }, await store.GetIDListOf<Loan>());

            // Past the first page of 4000 IDs, and in a culture other than English.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            var many = NewStore();
            // Each record's first save adds one link to the list stream, so the listing has 4001
            // entries to page through.
            var ids = Enumerable.Range(0, 4001).Select(_ => Guid.NewGuid()).ToArray();
            foreach (var id in ids)
            {
                await many.SaveEventsFor<Loan>(id, 0, Repaid(id, 1));
            }
            Assert.Equal(ids.Select(id => id.ToString()), await many.GetIDListOf<Loan>());
        }

        [Fact]
        public async Task DeleteRemovesARecordsEventsAndRefusesAStaleExpectedVersion()
        {
            var store = NewStore();
            var id = Guid.NewGuid();
            await store.SaveEventsFor<Loan>(id, 0, Repaid(id, 2));

            // Two events make the stream's last event number 1, so 0 is stale.
            await Assert.ThrowsAsync<WrongExpectedVersionException>(() => store.DeleteAllEventsFor<Loan>(id, 0));
            await store.DeleteAllEventsFor<Loan>(id, 1);

            // A deleted record loads as no events, not as an error.
            Assert.Empty(await store.LoadEventsFor<Loan>(id));
        }

        [Fact]
        public async Task RepositoryRebuildsEveryRecordAndSkipsDeletedOnes()
        {
            var store = NewStore();
            var kept = Guid.NewGuid();
            var deleted = Guid.NewGuid();
            await store.SaveEventsFor<Loan>(kept, 0, new DomainEvent[] { new LoanOpened { ID = kept, Amount = 100 }, new LoanRepaid { ID = kept, Amount = 40 } });
            await store.SaveEventsFor<Loan>(deleted, 0, new DomainEvent[] { new LoanOpened { ID = deleted, Amount = 10 } });
            // 0 is the last event number of this one-event stream.
            await store.DeleteAllEventsFor<Loan>(deleted, 0);

            // The deleted loan's link stays in the list stream, so a single result shows that the
            // repository passes over the record whose stream is gone.
            var loan = Assert.Single(await new GenericEventStoreRepository<Loan>(store).GetAll());

            Assert.Equal(kept, loan.ID);
            // 100 opened less 40 repaid gives 60.
            Assert.Equal(60, loan.Balance);
        }
    }
}
