/*
 * Checks that each file path given as an argument exists, using one FileCheckActivity per path
 * over a single shared ActivityContent. A background thread turns console lines into UserAction
 * changes on that content, or into Terminate on the activity held in _running. Main logs each
 * activity's events and reruns it while Done reports RetryPurpose. It stops the whole list on
 * CancelPurpose or TerminatedPurpose, then prints the EarlierActivityFailed flag.
 */
using System;
using System.IO;
using System.Threading;
using ActivitiesInterface;

namespace Example
{
    /// <summary>
    /// Setting UserAction tells the readers of this shared content of the change.
    /// </summary>
    public class ActivityContent : IActivityContent
    {
        private UserAction _userAction;

        public event EventHandler StorageChangedEvent;

        public UserAction UserAction
        {
            get { return _userAction; }
            set
            {
                _userAction = value;
                // Raised after the field is stored, so a handler that reads UserAction sees the
                // new value.
                StorageChangedEvent?.Invoke (this, EventArgs.Empty);
            }
        }

        public bool EarlierActivityFailed { get; set; }
    }

    public class FileCheckActivity : Activity
    {
        private readonly string _path;

        /// <summary>
        /// Passes true for waitForUserInput, which the tests tie to a failure waiting for the
        /// operator's choice before Done is raised.
        /// </summary>
        public FileCheckActivity (IActivityContent activityContent, string path) : base (activityContent, true)
        {
            _path = path;
        }

        public override string Name
        {
            get { return "Check " + _path; }
        }

        protected override void ResetActivity ()
        { }

        protected override void RunActivity ()
        {
            if (File.Exists (_path))
            {
                InvokeLoggableEvent (_path + " found", LoggableEventArgs.Levels.Info);
                InvokeDone (new SuccessPurpose ());
            }
            else
            {
                // The letters listed here are the ones ReadOperator recognises.
                InvokeLoggableEvent (_path + " is missing: s to skip, r to retry, c to cancel, t to terminate", LoggableEventArgs.Levels.Error);
                FinishAsUnsuccessful ();
            }
        }
    }

    public static class Program
    {
        /// <summary>
        /// Written by the main thread and read by the reader thread, hence volatile; it is null
        /// until the first activity starts.
        /// </summary>
        private static volatile IActivity _running;

        public static void Main (string[] args)
        {
            ActivityContent content = new ActivityContent ();
            // Background, so the thread blocked in ReadLine does not keep the process alive once
            // Main returns.
            new Thread (() => ReadOperator (content)) { IsBackground = true }.Start ();
            foreach (string path in args)
            {
                IActivity activity = new FileCheckActivity (content, path);
                // Fresh for each path and filled by the Done handler; if Done never fires it stays
                // null, which ends the retry loop.
                IMessagePurpose purpose = null;
                activity.LoggableEvent += (sender, e) => Console.WriteLine (e.Level + ": " + e.Message);
                activity.Done += (sender, e) =>
                {
                    purpose = e.Purpose;
                    Console.WriteLine (activity.Name + ": " + purpose.GetType ().Name);
                };
                // Set before Run so that a t typed during this check terminates this activity.
                _running = activity;
                do
                    activity.Run ();
                while (purpose is RetryPurpose);
                if (purpose is CancelPurpose || purpose is TerminatedPurpose)
                    break;
            }
            Console.WriteLine ("Earlier activity failed: " + content.EarlierActivityFailed);
        }

        private static void ReadOperator (ActivityContent content)
        {
            string line;
            // ReadLine returns null at end of input, which ends the reader.
            while ((line = Console.ReadLine ()) != null)
            {
                switch (line.Trim ())
                {
                    case "s":
                        content.UserAction = UserAction.Skipped;
                        break;
                    case "r":
                        content.UserAction = UserAction.Retried;
                        break;
                    case "c":
                        content.UserAction = UserAction.Cancelled;
                        break;
                    case "t":
                        _running?.Terminate ();
                        break;
                    // Any other line, an empty one included, sets Accepted, which the tests show
                    // does not count as a choice.
                    default:
                        content.UserAction = UserAction.Accepted;
                        break;
                }
            }
        }
    }
}
