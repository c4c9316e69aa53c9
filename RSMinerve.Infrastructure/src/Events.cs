using System;
using Microsoft.Practices.Prism.PubSubEvents;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Published with true while a long action (simulation, calibration...) runs and the model must not be edited.
    /// </summary>
    public class LockEvent : PubSubEvent<bool>
    {
    }

    /// <summary>
    /// Published after a model validation with true when the validation found a fatal error.
    /// </summary>
    public class SolverValidationEvent : PubSubEvent<bool>
    {
    }

    /// <summary>
    /// Published with the Guid of the object selected in the routing system.
    /// </summary>
    public class ObjectSelectionEvent : PubSubEvent<Guid>
    {
    }

    /// <summary>
    /// Published with the anchor of the help chapter to show (see HelpChapters).
    /// </summary>
    public class HelpEvent : PubSubEvent<string>
    {
    }
}
