/*
 * Provides a base for activities that run a step, may pause until a user decides how to handle a
 * failure, and report the outcome through the Done event. Run resets the shared content's
 * UserAction to Accepted, then calls the subclass's ResetActivity and RunActivity.
 * FinishAsUnsuccessful can block on a WaitPulse until a storage change on the content carries a
 * user choice, then turns that choice into a purpose. Terminate sets a flag, lets the subclass
 * react and pulses so that a waiting caller can resume; any purpose reported after that is
 * replaced by TerminatedPurpose.
 */
using System;
using Utility;

namespace ActivitiesInterface
{
    public abstract class Activity : IActivity
    {
        private readonly IActivityContent _activityContent;

        protected Activity (IActivityContent activityContent, bool waitForUserInput, bool ignoreWarnings)
        {
            _activityContent = activityContent;
            WaitForUserInput = waitForUserInput;
            IgnoreWarnings = ignoreWarnings;
        }

        protected Activity (IActivityContent activityContent, bool waitForUserInput) : this (activityContent, waitForUserInput, false) { }

        public event EventHandler<StateEventArgs> Done;

        public event EventHandler<LoggableEventArgs> LoggableEvent;

        protected bool WaitForUserInput { get; private set; }

        protected bool IgnoreWarnings { get; private set; }

        protected bool Terminating { get; private set; }

        public void Run ()
        {
            // Resetting to Accepted before each run stops a choice made during an earlier run from
            // counting as a completed interaction.
            _activityContent.UserAction = UserAction.Accepted;
            ResetActivity ();
            RunActivity ();
        }

        public void Terminate ()
        {
            Terminating = true;
            HandleTermination ();
            // Wait no longer blocks once Terminating is set, and this pulse releases a wait that
            // was already in progress.
            Pulse ();
        }

        public abstract string Name { get; }

        protected abstract void ResetActivity ();

        protected abstract void RunActivity ();

        protected virtual void HandleTermination ()
        { }

        protected bool UserInteractionCompleted ()
        {
            // This relies on enum order: only UserAction values declared after Accepted count as
            // the user having acted.
            return _activityContent.UserAction > UserAction.Accepted;
        }

        protected void WaitForUserToCompleteInteraction ()
        {
            _activityContent.UserAction = UserAction.Accepted;
            // The handler is attached only for the length of the wait. A storage change that
            // leaves UserAction at Accepted does not wake it.
            _activityContent.StorageChangedEvent += CheckActivityContent;
            Wait ();
            _activityContent.StorageChangedEvent -= CheckActivityContent;
        }

        protected void InvokeDone (IMessagePurpose purpose)
        {
            // The flag is sticky because of the |= operator. For example, a SkipPurpose sets it,
            // and a later SuccessPurpose leaves it true for activities that share this content.
            _activityContent.EarlierActivityFailed |= !(purpose is RetryPurpose || purpose is SuccessPurpose || purpose is BatchSuccessPurpose);
            if (Done == null)
                return;
            // While terminating, subscribers receive TerminatedPurpose no matter what was passed
            // in. The failure flag above still uses the purpose that was passed.
            Done (this, new StateEventArgs () { Purpose = Terminating ? new TerminatedPurpose() : purpose });
        }

        protected void InvokeLoggableEvent (string message, LoggableEventArgs.Levels level)
        {
            InvokeLoggableEvent (message, level, LoggableEventArgs.Type.Log);
        }

        protected void InvokeLoggableEvent (string message, LoggableEventArgs.Levels level, LoggableEventArgs.Type logType)
        {
            // No args object or timestamp is created when nobody is subscribed.
            if (LoggableEvent != null)
            {
                LoggableEventArgs args = new LoggableEventArgs (message, DateTime.Now, level, logType);
                LoggableEvent (this, args);
            }
        }

        protected void Pulse ()
        {
            _waitPulse.Pulse ();
        }

        protected void Wait ()
        {
            // Once Terminating is set, this returns at once, so no new block can start after
            // Terminate.
            if (!Terminating)
                _waitPulse.Wait ();
        }

        protected void FinishAsUnsuccessful ()
        {
            // Without user input, the failure is reported immediately with no wait.
            if (!WaitForUserInput)
            {
                InvokeDone (new FailurePurpose ());
                return;
            }

            WaitForUserToCompleteInteraction ();
            // Terminate may have released the wait before any choice was made, so the user action
            // is not read in that case.
            if (Terminating)
            {
                InvokeDone (new TerminatedPurpose ());
                return;
            }

            if (!WaitForUserInput)
            {
                InvokeDone (new FailurePurpose ());
                return;
            }

            // Maps the user's choice to a purpose. Any other value, including Accepted, falls back
            // to FailurePurpose.
            switch (_activityContent.UserAction)
            {
                case UserAction.Skipped:
                    InvokeDone (new SkipPurpose ());
                    break;

                case UserAction.Retried:
                    InvokeDone (new RetryPurpose ());
                    break;

                case UserAction.Cancelled:
                    InvokeDone (new CancelPurpose ());
                    break;

                default:
                    InvokeDone (new FailurePurpose ());
                    break;
            }
        }

        private void CheckActivityContent (object sender, EventArgs e)
        {
            if (UserInteractionCompleted ())
                Pulse ();
        }

        /// <summary>
        /// Each activity has its own WaitPulse, shared by Wait, Pulse and Terminate.
        /// </summary>
        private readonly WaitPulse _waitPulse = new WaitPulse ();
    }

    public class ActivityException : Exception
    {
        public ActivityException (string message) : base (message)
        { }
    }

    public class StateEventArgs : EventArgs
    {
        public IMessagePurpose Purpose { get; set; }
    }

    public class FailurePurpose : IMessagePurpose
    {
    }

    public class SuccessPurpose : IMessagePurpose
    {
    }

    public class BatchSuccessPurpose : IMessagePurpose
    {
    }

    public class SkipPurpose : IMessagePurpose
    {
    }

    public class RetryPurpose : IMessagePurpose
    {
    }

    public class CancelPurpose : IMessagePurpose
    {
    }

    public class TerminatedPurpose : IMessagePurpose
    {
    }

    /// <summary>
    /// Immutable once constructed. InvokeLoggableEvent stamps it with local time from DateTime.Now.
    /// </summary>
    public class LoggableEventArgs : EventArgs
    {
        public enum Levels { Unknown, Info, Error }

        public enum Type { Log, LogAlways, LogFile }

        public LoggableEventArgs (string message, DateTime timeStamp, Levels level, Type type)
        {
            Message = message;
            TimeStamp = timeStamp;
            Level = level;
            LogType = type;
        }

        public LoggableEventArgs (string message, DateTime timeStamp, Levels level) : this (message, timeStamp, level, Type.Log) { }

        public string Message { get; }

        public DateTime TimeStamp { get; }

        public Levels Level { get; }

        public Type LogType { get; }
    }
}
