using System;

namespace ActivitiesInterface
{
    /// <summary>
    /// The content that the host shares with its activities; the host implements it and raises
    /// StorageChangedEvent when the content changes, such as when the operator makes a choice.
    /// </summary>
    public interface IActivityContent
    {
        event EventHandler StorageChangedEvent;

        UserAction UserAction { get; set; }

        bool EarlierActivityFailed { get; set; }
    }

    /// <summary>
    /// Accepted stays first: only the values after it count as a choice of the operator.
    /// </summary>
    public enum UserAction { Accepted, Skipped, Retried, Cancelled }
}
