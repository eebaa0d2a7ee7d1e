/*
 * Tests the alert tracker in two ways. The first runs end to end against the local backend: one
 * user sends an alert, a colleague's tracker receives it, and the colleague's reply is stored. The
 * second drives trackers with a recording alert service instead of the server. It checks which
 * Load overload each tracker calls, that only messages with an ack are raised, and that a failed
 * load is reported through AlertTrackingFailed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Bradenix.Models;
using Bradenix.Services;

namespace Bradenix.Tests
{
    [Collection("Backend")]
    public class AlertTests
    {
        private readonly BackendFixture _backend;

        public AlertTests(BackendFixture backend)
        {
            _backend = backend;
        }

        [Fact]
        public async Task AlertReachesTheColleagueNotTheSenderAndTheAnswerIsRecorded()
        {
            var aliceAlerts = new AlertService(await _backend.SignIn("alice", "alice-pass"));
            var bobAlerts = new AlertService(await _backend.SignIn("bob", "bob-pass"));
            var aliceTracker = new AlertTrackerService(aliceAlerts);
            var bobTracker = new AlertTrackerService(bobAlerts);
            var aliceReceived = new ConcurrentQueue<MessageModel>();
            var bobReceived = new ConcurrentQueue<MessageModel>();
            aliceTracker.TrackedAlertReceived += (sender, message) => aliceReceived.Enqueue(message);
            bobTracker.TrackedAlertReceived += (sender, message) => bobReceived.Enqueue(message);

            // The alert is sent before either tracker starts, so the trackers must find it through
            // their first loads rather than by watching for new messages.
            var id = await aliceAlerts.SendSos(new SendPanicButtonRequestModel(104));
            aliceTracker.StartAlerting();
            bobTracker.StartAlerting();
            try
            {
                Assert.True(BackendFixture.WaitUntil(() => bobReceived.Any(message => message.Id == id)));
                // Gives Alice's tracker time to poll, so the absence check below means something;
                // without the pause it could pass before her tracker has loaded anything.
                System.Threading.Thread.Sleep(500);
                Assert.DoesNotContain(aliceReceived, message => message.Id == id);

                // Answers as Bob, the recipient; on the backend only a recipient of the message
                // has an ack to update.
                var response = await bobTracker.SendResponse(new AlertReplyModel { id = id.ToString(), acknowledged = true, message = "" });
                Assert.True(response.IsOk);
                // Loading after id - 1 returns messages newer than that id, so the sent message is
                // included; for example, with id 5 the load starts after 4.
                Assert.True((await bobAlerts.Load(id - 1, null)).Single(message => message.Id == id).Ack.Acknowledged);
            }
            finally
            {
                aliceTracker.StopAlerting();
                bobTracker.StopAlerting();
            }
        }

        [Fact]
        public void TrackerLoadsByStartTimeOrAfterTheLimitingAlertAndReportsFailures()
        {
            var own = new MessageModel { Id = 9 };
            var colleagues = new MessageModel { Id = 8, Ack = new AckModel { Id = 3 } };
            // Only the colleague's message carries an ack; the assertion on received expects the
            // tracker to raise that one and skip the sender's own message.
            var byTime = new RecordingAlertService(own, colleagues);
            var afterLimit = new RecordingAlertService();
            var failing = new RecordingAlertService { Failure = new InvalidOperationException("server down") };
            var byTimeTracker = new AlertTrackerService(byTime);
            var afterLimitTracker = new AlertTrackerService(afterLimit);
            var failingTracker = new AlertTrackerService(failing);
            var received = new ConcurrentQueue<MessageModel>();
            Exception failure = null;
            byTimeTracker.TrackedAlertReceived += (sender, message) => received.Enqueue(message);
            failingTracker.AlertTrackingFailed += (sender, e) => failure = e;

            byTimeTracker.StartAlerting();
            afterLimitTracker.StartAlerting();
            // The test expects exactly one load, by id after 8, from this tracker, so the limit
            // set just after starting has to decide its first load.
            afterLimitTracker.SetLimitingAlert(colleagues);
            failingTracker.StartAlerting();
            try
            {
                Assert.True(BackendFixture.WaitUntil(() => byTime.Calls.Any() && afterLimit.Calls.Any() && failure != null));
            }
            finally
            {
                byTimeTracker.StopAlerting();
                afterLimitTracker.StopAlerting();
                failingTracker.StopAlerting();
            }

            // The time-based overload records its count, not the start time, because the time
            // varies from run to run; 40 is the count the tracker is expected to ask for.
            Assert.Equal("time 40", byTime.Calls.Single());
            Assert.Equal(new[] { colleagues }, received);
            Assert.Equal("after 8", afterLimit.Calls.Single());
            // The faulted task's exception reaches the handler wrapped, so the test expects an
            // AggregateException rather than the InvalidOperationException itself.
            Assert.IsType<AggregateException>(failure);
        }

        /// <summary>
        /// Records each Load call as a short string, with "time" plus the count or "after" plus the
        /// start id, and answers with the given messages or a faulted task. The send methods throw
        /// because the tracker tests never call them.
        /// </summary>
        private class RecordingAlertService : IAlertService
        {
            private readonly MessageModel[] _messages;

            public RecordingAlertService(params MessageModel[] messages)
            {
                _messages = messages;
            }

            public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();
            public Exception Failure { get; set; }

            public Task<IEnumerable<MessageModel>> Load(DateTime startTime, int? offset = null, int? count = null)
            {
                Calls.Enqueue($"time {count}");
                return Answer();
            }

            public Task<IEnumerable<MessageModel>> Load(int startId, int? offset = null, int? count = null)
            {
                Calls.Enqueue($"after {startId}");
                return Answer();
            }

            public Task<ResponseModel> SendResponse(AlertReplyModel alertResponse) => throw new NotSupportedException();

            public Task<int> SendSos(SendPanicButtonRequestModel request) => throw new NotSupportedException();

            private Task<IEnumerable<MessageModel>> Answer()
            {
                return Failure == null ? Task.FromResult<IEnumerable<MessageModel>>(_messages) : Task.FromException<IEnumerable<MessageModel>>(Failure);
            }
        }
    }
}
