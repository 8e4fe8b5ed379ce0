using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using FcmStandIn;
using FirebaseAdmin;
using Seer.MobileBridge.FirebaseCloudMessagingAdapter;
using Xunit;

namespace FirebaseCloudMessagingAdapter.Tests
{
    /// <summary>
    /// Grants each user the cameras and policies listed for it.
    /// </summary>
    public class ClaimResolver : IAlarmClaimResolver
    {
        public readonly Dictionary<string, (int Camera, int Policy)> Grants = new Dictionary<string, (int, int)>();

        public bool CanViewAlarm(IIdentity identity, int camera) => Grants.TryGetValue(identity.Name, out var g) && g.Camera == camera;
        public bool CanViewAlarmPolicy(IIdentity identity, int policyId) => Grants.TryGetValue(identity.Name, out var g) && g.Policy == policyId;
    }

    public record Alarm(string Id, string Name, DateTime Timestamp, int Camera, int PolicyId) : IAlarm;

    /// <summary>
    /// One stand-in for the whole collection, reached through the process's default proxy. The
    /// certificate is trusted through SSL_CERT_FILE, which the README's test command sets.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public readonly FcmStandInServer Server = new FcmStandInServer(0, new[] { "registered-1", "registered-2" });

        public StandInFixture()
        {
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Server.Port}");
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("Firebase", DisableParallelization = true)]
    public class FirebaseCollection : ICollectionFixture<StandInFixture> {}

    /// <summary>
    /// Everything that starts or stops the static FirebaseApp, through the factory's handler and
    /// the factory's own database files.
    /// </summary>
    [Collection("Firebase")]
    public class FirebaseTests : IDisposable
    {
        private static readonly Dictionary<string, object> NoData = new Dictionary<string, object>();
        private static readonly string[] DbFiles = { "firebase-cloud-messaging-subscriptions.db", "apple-notification-subscriptions.db" };
        private readonly FcmStandInServer _server;
        private readonly int _deliveredBefore;
        private readonly ClaimResolver _claims = new ClaimResolver();
        private readonly Alarm _alarm = new Alarm("alarm-7", "Front door", new DateTime(2026, 12, 13, 10, 20, 30, DateTimeKind.Utc), 1, 7);

        public FirebaseTests(StandInFixture fixture)
        {
            _server = fixture.Server;
            _deliveredBefore = _server.Deliveries.Count;
            Dispose();
        }

        public void Dispose()
        {
            foreach (string file in DbFiles)
                File.Delete(Path.Combine(EnvironmentHelpers.ApplicationDataFolderPath, file));
        }

        private List<(string Token, JsonElement Message)> WaitForDeliveries(int count)
        {
            WaitUntil(() => _server.Deliveries.Count - _deliveredBefore >= count);
            return _server.Deliveries.Skip(_deliveredBefore)
                .Select(d => (d.Token, JsonDocument.Parse(d.Message).RootElement)).ToList();
        }

        private static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        private IAlarmSubscriptionHandler Subscribe(string serviceId, params (string Token, string User)[] devices)
        {
            var handler = FcmSubscriptionHandlerFactory.Create(_claims, serviceId);
            foreach (var device in devices)
                handler.Subscribe(device.Token, device.User, new[] { "alarm" }, NoData);
            return handler;
        }

        [Fact]
        public void FcmHandlerKeepsSubscriptionsInItsFileAndStartsFirebase()
        {
            var handler = Subscribe("FCM", ("registered-1", "alice"));

            Assert.True(handler.CanHandle("fcm"));
            Assert.False(handler.CanHandle("APNS"));
            Assert.NotNull(FirebaseApp.DefaultInstance);
            Assert.Equal(1, new SqliteSubscriptionRepository(EnvironmentHelpers.ApplicationDataFolderPath, DbFiles[0]).Count);
            Assert.False(File.Exists(Path.Combine(EnvironmentHelpers.ApplicationDataFolderPath, DbFiles[1])));
        }

        [Fact]
        public void AlarmReachesOnlyThePermittedDevice()
        {
            _claims.Grants["alice"] = (1, 7);
            _claims.Grants["bob"] = (1, 8);
            Subscribe("FCM", ("registered-1", "alice"), ("registered-2", "bob")).PublishAlarmAddedNotification(_alarm);

            var (token, message) = Assert.Single(WaitForDeliveries(1));
            Assert.Equal("registered-1", token);
            JsonElement data = message.GetProperty("data");
            Assert.Equal(BridgeUtilities.GetServerId(), data.GetProperty("SymphonyServerId").GetString());
            Assert.Equal("alarm-7", data.GetProperty("SymphonyAlarmId").GetString());
            Assert.Equal("2026-12-13T10:20:30.000Z", data.GetProperty("SymphonyAlarmTimestamp").GetString());
            Assert.Equal($"{Dns.GetHostName()}: Front door", message.GetProperty("notification").GetProperty("body").GetString());
            Assert.Equal("high", message.GetProperty("android").GetProperty("priority").GetString());
            Assert.Equal("SymphonyAlarmNotification", message.GetProperty("android").GetProperty("notification").GetProperty("channel_id").GetString());
        }

        [Fact]
        public void AlarmReachesEveryPermittedDeviceThroughAMulticast()
        {
            _claims.Grants["alice"] = (1, 7);
            _claims.Grants["bob"] = (1, 7);
            Subscribe("FCM", ("registered-1", "alice"), ("registered-2", "bob"), ("(null)", "alice")).PublishAlarmAddedNotification(_alarm);

            Assert.Equal(new[] { "registered-1", "registered-2" }, WaitForDeliveries(2).Select(d => d.Token).OrderBy(t => t));
        }

        [Fact]
        public void AlarmWithoutPermittedDeviceSendsNothing()
        {
            _claims.Grants["alice"] = (2, 7);
            Subscribe("FCM", ("registered-1", "alice")).PublishAlarmAddedNotification(_alarm);

            Thread.Sleep(500);
            Assert.Empty(WaitForDeliveries(0));
        }

        [Fact]
        public void ApnsHandlerUsesItsOwnFileAndApnsSettings()
        {
            _claims.Grants["alice"] = (1, 7);
            var handler = Subscribe("APNS", ("registered-1", "alice"));
            handler.PublishAlarmAddedNotification(_alarm);

            JsonElement message = Assert.Single(WaitForDeliveries(1)).Message;
            Assert.Equal("default", message.GetProperty("apns").GetProperty("payload").GetProperty("aps").GetProperty("sound").GetString());
            Assert.False(message.TryGetProperty("android", out _));
            Assert.Equal(1, new SqliteSubscriptionRepository(EnvironmentHelpers.ApplicationDataFolderPath, DbFiles[1]).Count);
            Assert.False(File.Exists(Path.Combine(EnvironmentHelpers.ApplicationDataFolderPath, DbFiles[0])));
        }

        [Theory]
        [InlineData("unknown-1")]
        [InlineData("unknown-1", "registered-1")]
        public void UnregisteredTokenIsExpired(params string[] tokens)
        {
            _claims.Grants["alice"] = (1, 7);
            var handler = Subscribe("FCM", tokens.Select(t => (t, "alice")).ToArray());
            handler.PublishAlarmAddedNotification(_alarm);

            WaitUntil(() => handler.Count < tokens.Length);
            var repository = new SqliteSubscriptionRepository(EnvironmentHelpers.ApplicationDataFolderPath, DbFiles[0]);
            Assert.Empty(repository.FindAllWithToken("unknown-1"));
            Assert.Equal(tokens.Length - 1, handler.Count);
        }

        [Fact]
        public void MulticastThatCannotReachFirebaseIsLoggedAsNotSent()
        {
            TextWriter stderr = Console.Error;
            var error = new StringWriter();
            new FirebaseAdminSDKAdapter().Stop();
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1");
            Console.SetError(error);
            try
            {
                _claims.Grants["alice"] = (1, 7);
                Subscribe("FCM", ("registered-1", "alice"), ("registered-2", "alice")).PublishAlarmAddedNotification(_alarm);
                WaitUntil(() => error.ToString().Contains("not sent to (registered-"));
            }
            finally
            {
                Console.SetError(stderr);
                HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{_server.Port}");
                new FirebaseAdminSDKAdapter().Stop();
            }
            Assert.Contains("not sent to (registered-", error.ToString());
        }

        [Fact]
        public void StopDeletesTheAppAndStartCreatesItAgain()
        {
            var publisher = new FirebaseAdminSDKAdapter();
            publisher.Start();
            publisher.Stop();
            Assert.Null(FirebaseApp.DefaultInstance);

            publisher.Start();
            Assert.NotNull(FirebaseApp.DefaultInstance);
            publisher.Dispose();
            Assert.Null(FirebaseApp.DefaultInstance);
        }
    }
}
