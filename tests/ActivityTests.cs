/*
 * Exercises the Activity base class through TestContent, which counts subscriptions to its change
 * event, and TestActivity, which records its hooks and ends with a chosen purpose. Runs that block
 * for the operator's choice go on a background thread through Start. The test then waits on
 * Subscribed to learn the activity is listening, changes UserAction from the test thread, and
 * joins with a timeout. Other tests call Run directly and check the reported purpose, the failure
 * flag, the log events and the order of hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ActivitiesInterface;
using Xunit;

namespace ActivitiesInterface.Tests
{
    public class ActivityTests
    {
        /// <summary>
        /// Milliseconds for every semaphore wait and join, so a run that never returns fails the
        /// test instead of hanging it.
        /// </summary>
        private const int Timeout = 5000;

        // The caller's content: setting UserAction raises the change event; Subscribed counts the waits.
        private class TestContent : IActivityContent
        {
            private UserAction _userAction;
            /// <summary>
            /// A backing delegate is needed because the event has custom accessors.
            /// </summary>
            private EventHandler _storageChanged;

            public SemaphoreSlim Subscribed { get; } = new SemaphoreSlim (0);

            public event EventHandler StorageChangedEvent
            {
                // Each subscription releases one count, so a waiting test learns that a run has
                // started listening for the operator's choice.
                add { _storageChanged += value; Subscribed.Release (); }
                remove { _storageChanged -= value; }
            }

            public UserAction UserAction
            {
                get { return _userAction; }
                set { _userAction = value; _storageChanged?.Invoke (this, EventArgs.Empty); }
            }

            public bool EarlierActivityFailed { get; set; }
        }

        // Logs twice, then reports Outcome, or fails when it is null.
        private class TestActivity : Activity
        {
            public TestActivity (IActivityContent activityContent, bool waitForUserInput) : base (activityContent, waitForUserInput)
            { }

            /// <summary>
            /// Null makes RunActivity fail through FinishAsUnsuccessful instead of reporting a
            /// purpose.
            /// </summary>
            public IMessagePurpose Outcome { get; set; }

            public IMessagePurpose Reported { get; private set; }

            public List<string> Calls { get; } = new List<string> ();

            public override string Name { get { return "test"; } }

            public TestActivity Listen ()
            {
                // Keeps the purpose of the latest Done and returns this so it chains after the
                // constructor.
                Done += (sender, e) => Reported = e.Purpose;
                return this;
            }

            protected override void ResetActivity () { Calls.Add ("Reset"); }

            protected override void HandleTermination () { Calls.Add ("Terminate"); }

            protected override void RunActivity ()
            {
                Calls.Add ("Run");
                InvokeLoggableEvent ("short", LoggableEventArgs.Levels.Info);
                InvokeLoggableEvent ("long", LoggableEventArgs.Levels.Error, LoggableEventArgs.Type.LogFile);
                if (Outcome == null)
                    FinishAsUnsuccessful ();
                else
                    InvokeDone (Outcome);
            }
        }

        private static Thread Start (TestActivity activity)
        {
            // Run can block on a choice, so it gets its own thread, a background one so a stuck
            // run cannot keep the test host alive.
            Thread run = new Thread (activity.Run) { IsBackground = true };
            run.Start ();
            return run;
        }

        [Fact]
        public void RunClearsALeftChoiceThenResetsAndRuns ()
        {
            // Skipped stands for a choice left by an earlier run; Run is expected to reset it to
            // Accepted and call ResetActivity before RunActivity.
            TestContent content = new TestContent () { UserAction = UserAction.Skipped };
            TestActivity activity = new TestActivity (content, false) { Outcome = new SuccessPurpose () };
            activity.Run ();
            Assert.Equal (UserAction.Accepted, content.UserAction);
            Assert.Equal (new[] { "Reset", "Run" }, activity.Calls);
        }

        [Fact]
        public void DoneReportsThePurposeAndOnlyFailuresSetTheFlag ()
        {
            TestContent content = new TestContent ();
            TestActivity activity = new TestActivity (content, false).Listen ();
            (IMessagePurpose, bool)[] steps = { (new SuccessPurpose (), false), (new BatchSuccessPurpose (), false), (new RetryPurpose (), false), (new FailurePurpose (), true), (new SuccessPurpose (), true) };
            foreach ((IMessagePurpose purpose, bool failed) in steps)
            {
                activity.Outcome = purpose;
                activity.Run ();
                Assert.Same (purpose, activity.Reported);
                Assert.Equal (failed, content.EarlierActivityFailed);
            }

            // An activity with no Done listener that reports SkipPurpose is expected to set the
            // flag too.
            TestContent unheard = new TestContent ();
            new TestActivity (unheard, false) { Outcome = new SkipPurpose () }.Run ();
            Assert.True (unheard.EarlierActivityFailed);
        }

        [Fact]
        public void LoggingCarriesMessageTimeLevelAndType ()
        {
            TestActivity activity = new TestActivity (new TestContent (), false) { Outcome = new SuccessPurpose () };
            List<LoggableEventArgs> logged = new List<LoggableEventArgs> ();
            activity.LoggableEvent += (sender, e) => logged.Add (e);
            DateTime before = DateTime.Now;
            activity.Run ();
            // The overload without a type is expected to give Type.Log.
            Assert.Equal (("short", LoggableEventArgs.Levels.Info, LoggableEventArgs.Type.Log), (logged[0].Message, logged[0].Level, logged[0].LogType));
            Assert.Equal (("long", LoggableEventArgs.Levels.Error, LoggableEventArgs.Type.LogFile), (logged[1].Message, logged[1].Level, logged[1].LogType));
            Assert.InRange (logged[1].TimeStamp, before, DateTime.Now);
        }

        [Fact]
        public void FailureWaitsForTheOperatorsChoiceWhenAsked ()
        {
            // Without waitForUserInput, a failure reports FailurePurpose at once.
            TestActivity direct = new TestActivity (new TestContent (), false).Listen ();
            direct.Run ();
            Assert.IsType<FailurePurpose> (direct.Reported);

            TestContent content = new TestContent ();
            TestActivity activity = new TestActivity (content, true).Listen ();
            (UserAction, Type)[] choices = { (UserAction.Skipped, typeof (SkipPurpose)), (UserAction.Retried, typeof (RetryPurpose)), (UserAction.Cancelled, typeof (CancelPurpose)) };
            // One activity is reused for all three choices; each run subscribes again, so
            // Subscribed is waited on each time.
            foreach ((UserAction choice, Type purpose) in choices)
            {
                Thread run = Start (activity);
                Assert.True (content.Subscribed.Wait (Timeout));
                // Accepted is not a choice, so the run must stay blocked through the 200 ms join.
                content.UserAction = UserAction.Accepted;
                Assert.False (run.Join (200));
                content.UserAction = choice;
                Assert.True (run.Join (Timeout));
                Assert.IsType (purpose, activity.Reported);
            }
        }

        [Fact]
        public void TerminateReleasesTheWaitAndEndsEveryLaterRun ()
        {
            TestContent content = new TestContent ();
            TestActivity activity = new TestActivity (content, true).Listen ();
            Thread run = Start (activity);
            Assert.True (content.Subscribed.Wait (Timeout));
            // Called from the test thread while the run is blocked on the choice.
            activity.Terminate ();
            Assert.True (run.Join (Timeout));
            Assert.IsType<TerminatedPurpose> (activity.Reported);
            // Terminate is recorded after Run because RunActivity had already begun when Terminate
            // came.
            Assert.Equal (new[] { "Reset", "Run", "Terminate" }, activity.Calls);

            activity.Outcome = new SuccessPurpose ();
            // Once terminated, a run that would succeed still reports TerminatedPurpose.
            activity.Run ();
            Assert.IsType<TerminatedPurpose> (activity.Reported);

            // A failing run with waitForUserInput would block, yet the join succeeds, so a
            // terminated activity no longer waits.
            activity.Outcome = null;
            Assert.True (Start (activity).Join (Timeout));
            Assert.IsType<TerminatedPurpose> (activity.Reported);
        }
    }
}
