/*
 * Defines the two message kinds exchanged over the connection and the actions a command can carry.
 * Each record fixes its own "type" string through the abstract Type property, which the receiver
 * reads first to choose the record to deserialize into. Both records put their content under the
 * same "payload" JSON key.
 */
using System.Text.Json.Serialization;

namespace FenraVan.Shared;

/// <summary>
/// Base message structure for network communication
/// </summary>
public abstract record NetworkMessage
{
    /// <summary>
    /// Message type identifier
    /// </summary>
    [JsonPropertyName("type")]
    public abstract string Type { get; }

    /// <summary>
    /// Command to control presentation (iPad → Mac)
    /// </summary>
    public record SlideCommand : NetworkMessage
    {
        /// <summary>
        /// Creates a slide command for the given action
        /// </summary>
        public SlideCommand(SlideCommandAction action)
        {
            // The serializer options used for sending have no enum converter, so the action is
            // written as its integer value: Next is 0 and NormalScreen is 5. Reordering the enum
            // members changes what the other side reads.
            Action = action;
        }

        /// <summary>
        /// Message type for slide commands
        /// </summary>
        public override string Type => "slideCommand";

        /// <summary>
        /// Action to perform on presentation
        /// </summary>
        [JsonPropertyName("payload")]
        public SlideCommandAction Action { get; init; }
    }

    /// <summary>
    /// Presentation state update (Mac → iPad)
    /// </summary>
    public record PresentationUpdate : NetworkMessage
    {
        /// <summary>
        /// Creates a presentation update for the given state
        /// </summary>
        public PresentationUpdate(PresentationState state)
        {
            // The state shares the "payload" key with commands, so only the "type" field tells the
            // two records apart.
            State = state;
        }

        /// <summary>
        /// Message type for presentation updates
        /// </summary>
        public override string Type => "presentationUpdate";

        /// <summary>
        /// Updated presentation state
        /// </summary>
        [JsonPropertyName("payload")]
        public PresentationState State { get; init; }
    }
}

/// <summary>
/// Available slide control actions
/// </summary>
public enum SlideCommandAction
{
    /// <summary>
    /// Go to next slide
    /// </summary>
    Next,

    /// <summary>
    /// Go to previous slide
    /// </summary>
    Previous,

    /// <summary>
    /// Go to first slide
    /// </summary>
    First,

    /// <summary>
    /// Go to last slide
    /// </summary>
    Last,

    /// <summary>
    /// Toggle black screen
    /// </summary>
    BlackScreen,

    /// <summary>
    /// Toggle normal screen
    /// </summary>
    NormalScreen
}
