/*
 * Checks the ReflectionExtensions helpers on the example's types. GetMethod returns the named
 * method, or throws with a message naming the type and the method. The tests also cover the type,
 * interface and generic-argument lookups and the CSV name lists, which give an empty string for no
 * types.
 */
using System;
using Common.CQRS.Base;
using Common.CQRS.CQRS;
using Common.CQRS.Extensions;
using Common.EventStore;
using Example;
using Xunit;

namespace Common.Tests
{
    public class ReflectionExtensionsTests
    {
        [Fact]
        public void GetMethodFindsTheMethodOfThatNameOrThrows()
        {
            // ApplyEvents is found on Loan although it is declared on the base Aggregate<Loan>.
            Assert.Equal("ApplyEvents", ReflectionExtensions.GetMethod(typeof(Loan), "ApplyEvents").Name);
            var error = Assert.Throws<Exception>(() => ReflectionExtensions.GetMethod(typeof(Loan), "Close"));
            Assert.Equal("The type 'Loan' does not have the required method Close", error.Message);
        }

        [Fact]
        public void DiscoversTypesInterfacesAndGenericArguments()
        {
            Assert.Contains(typeof(Loan), ReflectionExtensions.GetTypes(typeof(Loan).Assembly));
            Assert.Contains(typeof(IEventStore), ReflectionExtensions.GetInterfaces(typeof(ESEventStore)));
            Assert.Equal(new[] { typeof(Loan) }, ReflectionExtensions.GetGenericArguments(typeof(GenericEventStoreRepository<Loan>)));
        }

        [Fact]
        public void ListsNamesAsCSV()
        {
            // Short class names are joined by commas, with no spaces.
            Assert.Equal("LoanOpened,LoanRepaid", new DomainEvent[] { new LoanOpened(), new LoanRepaid() }.GetCSVListOfDomainEventNames());
            Assert.Equal("", Type.EmptyTypes.GetCSVListOfTypeNames());
        }
    }
}
