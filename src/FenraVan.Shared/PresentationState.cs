using System;
using System.Text.Json.Serialization;

namespace FenraVan.Shared;

/// <summary>
/// Represents the current state of an active presentation
/// </summary>
public record PresentationState
{
    /// <summary>
    /// Current slide number (1-indexed)
    /// </summary>
    [JsonPropertyName("currentSlide")]
    public required int CurrentSlide { get; init; }

    /// <summary>
    /// Total number of slides in presentation
    /// </summary>
    [JsonPropertyName("totalSlides")]
    public required int TotalSlides { get; init; }

    /// <summary>
    /// Image data for current slide (PNG format)
    /// Base64 encoded
    /// </summary>
    [JsonPropertyName("currentSlideImage")]
    public string? CurrentSlideImage { get; init; }

    /// <summary>
    /// Image data for next slide (PNG format)
    /// </summary>
    [JsonPropertyName("nextSlideImage")]
    public string? NextSlideImage { get; init; }

    /// <summary>
    /// Presenter notes for current slide (HTML formatted)
    /// </summary>
    [JsonPropertyName("notesHTML")]
    public string? NotesHTML { get; init; } = string.Empty;

    /// <summary>
    /// Presentation name/title
    /// </summary>
    [JsonPropertyName("presentationName")]
    public string PresentationName { get; init; } = string.Empty;

    /// <summary>
    /// Indicates the role of the sender
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = string.Empty;

    /// <summary>
    /// Timestamp when state was captured
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
