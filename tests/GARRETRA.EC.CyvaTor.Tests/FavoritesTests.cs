/*
 * Tests the history, favorites, favorite groups, group-name checks and search of a logged-on
 * TransportServiceProxy against the StandIn server's content. xUnit builds a new instance for each
 * test, so the constructor logs on and empties history and favorites before every test, and
 * Dispose ends that session. The server itself is shared across the class, which is why the
 * clearing has to happen first. Failures such as an unknown report, a duplicate group or a missing
 * group come back as a nonzero ReturnCode rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class FavoritesTests : IClassFixture<StandIn>, IDisposable
    {
        private readonly TransportServiceProxy proxy;

        public FavoritesTests(StandIn standIn)
        {
            proxy = standIn.LogOn();
            // Clearing first means each asserted list holds only what the test itself added,
            // whatever an earlier test left on the shared server.
            proxy.ClearHistory();
            proxy.ClearFavorites();
        }

        public void Dispose()
        {
            proxy.Dispose();
        }

        [Fact]
        public void HistoryIsMostRecentFirst()
        {
            Assert.Equal(0, proxy.AddToHistory(Reports.Sales).ReturnCode);
            proxy.AddToHistory(Reports.Churn);
            proxy.AddToHistory(Reports.Draft);
            // Adding Sales again moves it to the front instead of listing it twice: after Sales,
            // Churn, Draft, Sales the history is Sales, Draft, Churn, which is three entries.
            proxy.AddToHistory(Reports.Sales);
            Assert.Equal(new[] { Reports.Sales, Reports.Draft, Reports.Churn }, proxy.GetHistory().History.Select(r => r.StoregeLocation));

            proxy.RemoveFromHistory(Reports.Draft);
            Assert.Equal(2, proxy.GetHistory().Count);
            // An address that is not in the server's content is refused with a nonzero ReturnCode,
            // not an exception.
            Assert.NotEqual(0, proxy.AddToHistory("SBIP://METASERVER/Nowhere(Report)").ReturnCode);

            proxy.ClearHistory();
            Assert.Equal(0, proxy.GetHistory().Count);
        }

        [Fact]
        public void FavoritesKeepTheirOrder()
        {
            proxy.AddToFavorites(Reports.Sales);
            proxy.AddToFavorites(Reports.Churn);
            // AddToFavoritesBefore places its first argument ahead of its second, so Draft lands
            // between Sales and Churn.
            Assert.Equal(0, proxy.AddToFavoritesBefore(Reports.Draft, Reports.Churn).ReturnCode);
            Assert.Equal(new[] { Reports.Sales, Reports.Draft, Reports.Churn }, proxy.GetFavorites().Reports.Select(r => r.StoregeLocation));

            proxy.RemoveFromFavorites(Reports.Sales);
            // IsFavorite answers one pair per input, in input order. flags[0] is therefore Sales,
            // which was just removed, and flags[1] is Churn.
            List<KeyValuePair<string, bool>> flags = proxy.IsFavorite(new List<string> { Reports.Sales, Reports.Churn });
            Assert.False(flags[0].Value);
            Assert.True(flags[1].Value);

            proxy.ClearFavorites();
            Assert.Empty(proxy.GetFavorites().Reports);
        }

        [Fact]
        public void GroupsHoldFavoritesAndCanBeRenamedAndRemoved()
        {
            Assert.Equal(0, proxy.CreateFavoritesGroup("Quarterly").ReturnCode);
            // Creating a second group with the same name is refused.
            Assert.NotEqual(0, proxy.CreateFavoritesGroup("Quarterly").ReturnCode);
            // Single() also proves that the group exists. Later calls address the group by its
            // StoregeLocation, not by its display name.
            string group = proxy.GetFavorites().FavoriteGroups.Single().StoregeLocation;

            // Given a group, the report goes into that group only: the root list stays empty, yet
            // IsFavorite still reports it as a favorite.
            proxy.AddToFavorites(Reports.Churn, group);
            Assert.Equal(Reports.Churn, proxy.GetFavorites(group).Reports.Single().StoregeLocation);
            Assert.Empty(proxy.GetFavorites().Reports);
            Assert.True(proxy.IsFavorite(new List<string> { Reports.Churn })[0].Value);

            Assert.Equal(0, proxy.RenameFavoritesGroup("Yearly", group).ReturnCode);
            Assert.Equal("Yearly", proxy.GetFavorites().FavoriteGroups.Single().DisplayName);

            // Removing a group takes its favorites with it, so Churn stops being a favorite.
            Assert.Equal(0, proxy.RemoveFavoritesGroup(group).ReturnCode);
            Assert.Empty(proxy.GetFavorites().FavoriteGroups);
            Assert.False(proxy.IsFavorite(new List<string> { Reports.Churn })[0].Value);
        }

        [Fact]
        public void GroupNamesFollowTheRules()
        {
            const string group = "FAVORITES://1";
            Assert.Throws<ArgumentNullException>(() => proxy.RenameFavoritesGroup("", group));
            Assert.Throws<ArgumentException>(() => proxy.RenameFavoritesGroup(new string('x', 61), group));
            Assert.Throws<ArgumentException>(() => proxy.RenameFavoritesGroup("a/b", group));
            Assert.Throws<ArgumentException>(() => proxy.RenameFavoritesGroup(" lead", group));
            Assert.Throws<ArgumentException>(() => proxy.RenameFavoritesGroup("trail ", group));
            Assert.Throws<ArgumentException>(() => proxy.RenameFavoritesGroup("tab\there", group));
            Assert.NotEqual(0, proxy.RenameFavoritesGroup(new string('x', 60), "FAVORITES://404").ReturnCode);
        }

        [Fact]
        public void SearchMatchesTheNamedFieldWithinTheDates()
        {
            // Uses SearchField.none with both dates at DateTime.MinValue. With these, "sales"
            // finds only the Sales report, and matchingFields says it matched on Title.
            SearchResponse all = proxy.Search("sales", 10, TransportServiceProxy.SearchField.none, DateTime.MinValue, DateTime.MinValue);
            SearchMetadata sales = Assert.Single(all.SearchResults);
            Assert.Equal(new[] { "Title" }, sales.matchingFields);

            SearchResponse byDescription = proxy.Search("region", 10, TransportServiceProxy.SearchField.Description, DateTime.MinValue, DateTime.MinValue);
            Assert.Equal(Reports.Sales, Assert.Single(byDescription.SearchResults).reportMetadata.StoregeLocation);
            // "region" matches the Sales description, so limiting the search to Title finds
            // nothing.
            Assert.Empty(proxy.Search("region", 10, TransportServiceProxy.SearchField.Title, DateTime.MinValue, DateTime.MinValue).SearchResults);

            SearchResponse owner = proxy.Search("bob", 10, TransportServiceProxy.SearchField.GARRETRAOwner, DateTime.MinValue, DateTime.MinValue);
            Assert.Equal(Reports.Churn, Assert.Single(owner.SearchResults).reportMetadata.StoregeLocation);

            // The two dates bound the search: of the reports matching "r", only Sales falls
            // between 1 January and 15 June 2025.
            SearchResponse in2025 = proxy.Search("r", 10, TransportServiceProxy.SearchField.none, new DateTime(2025, 1, 1), new DateTime(2025, 6, 15));
            Assert.Equal(Reports.Sales, Assert.Single(in2025.SearchResults).reportMetadata.StoregeLocation);
            // A count of 1 caps the answer at a single result.
            Assert.Single(proxy.Search("r", 1, TransportServiceProxy.SearchField.none, DateTime.MinValue, DateTime.MinValue).SearchResults);
        }
    }
}
