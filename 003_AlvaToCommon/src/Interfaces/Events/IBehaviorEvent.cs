namespace AlvaTo.Common.Interfaces.Events;

/// <summary>A behaviour observation shared between the analysis library and the service.</summary>
public interface IBehaviorEvent
{
    /// <summary>Event type, e.g. "behavior.match.observation".</summary>
    string EventType { get; }

    /// <summary>When the behaviour was observed.</summary>
    DateTimeOffset Timestamp { get; }

    /// <summary>The event's JSON payload.</summary>
    string Payload { get; }
}
