namespace Proctor.Agent.Core;

/// <summary>
/// The banner's textual model, the strip's label and the time remaining, built by
/// <see cref="BannerState.From"/> from each heartbeat with no Avalonia type, so the text can be
/// checked on its own.
/// </summary>
/// <remarks>
/// Colour rides alongside Label/TimeRemaining rather than being composed into them: a visual
/// treatment, not part of the textual model this type carries, and the renderer needs it independently.
/// </remarks>
/// <param name="Label">The strip's label text.</param>
/// <param name="Colour">The strip's background as a hex colour: green, amber or red by the session state.</param>
/// <param name="TimeRemaining">"h:mm" left, "0:00" once the end has passed.</param>
public sealed record BannerView(string Label, string Colour, string? TimeRemaining);
