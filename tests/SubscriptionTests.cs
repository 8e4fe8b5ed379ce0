using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Seer.MobileBridge.FirebaseCloudMessagingAdapter;
using Xunit;

namespace FirebaseCloudMessagingAdapter.Tests
{
    /// <summary>
    /// Jobs 4 to 8 through SubscriptionHandler with the real SqliteSubscriptionRepository in a
    /// fresh folder. The publisher is never started, since no alarm is published here.
    /// </summary>
    public class SubscriptionTests : IDisposable
    {
        private static readonly Dictionary<string, object> NoData = new Dictionary<string, object>();
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private SqliteSubscriptionRepository _repository;
        private SubscriptionHandler _handler;

        public SubscriptionTests()
        {
            Restart();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, recursive: true);
        }

        private void Restart()
        {
            _repository = new SqliteSubscriptionRepository(_folder);
            _handler = new SubscriptionHandler(new FirebaseAdminSDKAdapter(), _repository, new ClaimResolver());
        }

        [Fact]
        public void SubscribeReturnsNewIdAndReplacesTheTokensEarlierSubscription()
        {
            string first = _handler.Subscribe("token-1", "alice", new[] { "alarm" }, NoData);
            string second = _handler.Subscribe("token-1", "bob", new[] { "alarm" }, NoData);

            Assert.NotEqual(first, second);
            Assert.Equal(Guid.Parse(second), Assert.Single(_repository.FindAllWithToken("token-1")).Id);
            Assert.Null(_repository.FindById(Guid.Parse(first)));
        }

        [Fact]
        public void SubscribeRejectsNullAndBlankArguments()
        {
            string[] events = { "alarm" };
            Assert.Throws<ArgumentNullException>(() => _handler.Subscribe(null, "alice", events, NoData));
            Assert.Throws<ArgumentOutOfRangeException>(() => _handler.Subscribe(" ", "alice", events, NoData));
            Assert.Throws<ArgumentNullException>(() => _handler.Subscribe("token-1", null, events, NoData));
            Assert.Throws<ArgumentOutOfRangeException>(() => _handler.Subscribe("token-1", "", events, NoData));
            Assert.Throws<ArgumentNullException>(() => _handler.Subscribe("token-1", "alice", null, NoData));
            Assert.Throws<ArgumentNullException>(() => _handler.Subscribe("token-1", "alice", events, null));
            Assert.Equal(0, _handler.Count);
        }

        [Fact]
        public void UpdateKeepsIdAndTokenAndReplacesUserAndEvents()
        {
            string id = _handler.Subscribe("token-1", "alice", new[] { "alarm" }, NoData);

            _handler.UpdateSubscription(id, "bob", new[] { "other" }, NoData);

            Assert.Equal(new FcmSubscription(Guid.Parse(id), "token-1", "bob", new[] { "other" }), _repository.FindById(Guid.Parse(id)));
            Assert.Empty(_repository.FindAllWithEvent(SubscriptionHandler.AlarmEventIdentifier));
        }

        [Fact]
        public void UnknownOrMalformedIdsAreNotFound()
        {
            Assert.Throws<SubscriptionNotFoundException>(() => _handler.UpdateSubscription(Guid.NewGuid().ToString(), "bob", new[] { "alarm" }, NoData));
            Assert.Throws<SubscriptionNotFoundException>(() => _handler.UpdateSubscription("not-a-guid", "bob", new[] { "alarm" }, NoData));
            Assert.False(_handler.Unsubscribe(Guid.NewGuid().ToString()));
            Assert.False(_handler.Unsubscribe("not-a-guid"));
        }

        [Fact]
        public void UnsubscribeRemovesTheSubscriptionAndItsEvents()
        {
            string id = _handler.Subscribe("token-1", "alice", new[] { "alarm", "other" }, NoData);
            _handler.Subscribe("token-2", "bob", new[] { "alarm" }, NoData);
            Assert.Equal(2, _handler.Count);

            Assert.True(_handler.Unsubscribe(id));
            Assert.False(_handler.Unsubscribe(id));

            Assert.Equal(1, _handler.Count);
            using (var conn = new SQLiteConnection($"Data Source={_repository.DbFilePath}"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM subscribed_events", conn))
                    Assert.Equal(1L, cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void SubscriptionsSurviveARestart()
        {
            string id = _handler.Subscribe("token-1", "alice", new[] { "alarm", "other" }, NoData);

            Restart();

            Assert.Equal(1, _handler.Count);
            Assert.Equal(new FcmSubscription(Guid.Parse(id), "token-1", "alice", new[] { "other", "alarm" }),
                Assert.Single(_repository.FindAllWithEvent("alarm")));
        }

        [Fact]
        public void InMemoryRepositoryKeepsTheSameContract()
        {
            var repository = new InMemorySubscriptionRepository();
            var handler = new SubscriptionHandler(new FirebaseAdminSDKAdapter(), repository, new ClaimResolver());
            string first = handler.Subscribe("token-1", "alice", new[] { "alarm" }, NoData);
            string id = handler.Subscribe("token-1", "alice", new[] { "alarm" }, NoData);

            handler.UpdateSubscription(id, "bob", new[] { "other" }, NoData);

            Assert.Equal(1, handler.Count);
            Assert.Empty(repository.FindAllWithEvent("alarm"));
            Assert.Equal("bob", repository.FindById(Guid.Parse(id)).Username);
            Assert.Throws<SubscriptionNotFoundException>(() => handler.UpdateSubscription(first, "bob", new[] { "alarm" }, NoData));
            Assert.True(handler.Unsubscribe(id));
            Assert.False(handler.Unsubscribe(id));
            Assert.False(repository.Update(new FcmSubscription("token-2", "carol", new[] { "alarm" })));
            Assert.Equal(0, repository.Count);
        }

        [Fact]
        public void SubscriptionsCompareEventsAsSets()
        {
            Guid id = Guid.NewGuid();
            var subscription = new FcmSubscription(id, "token-1", "alice", new[] { "a", "b" });

            Assert.Equal(subscription, new FcmSubscription(id, "token-1", "alice", new[] { "b", "a", "b" }));
            Assert.Equal(subscription.GetHashCode(), new FcmSubscription(id, "token-1", "alice", new[] { "b", "a", "b" }).GetHashCode());
            Assert.NotEqual(subscription, new FcmSubscription(id, "token-1", "alice", new[] { "a" }));
            Assert.NotEqual(subscription, new FcmSubscription(id, "token-1", "bob", new[] { "a", "b" }));
        }
    }
}
