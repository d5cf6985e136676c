using System;

namespace ActivitiesInterface
{
    /// <summary>
    /// What a host uses to drive an activity.
    /// </summary>
    public interface IActivity
    {
        event EventHandler<StateEventArgs> Done;

        event EventHandler<LoggableEventArgs> LoggableEvent;

        string Name { get; }

        void Run ();

        void Terminate ();
    }

    public interface IMessagePurpose
    {
    }
}
