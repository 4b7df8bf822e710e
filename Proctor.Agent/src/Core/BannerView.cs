namespace Proctor.Agent.Core;

/// <summary>
/// The resting/degraded banner's textual model, the pill's label and a live time-remaining,
/// extracted from <see cref="Presentation.BannerController"/> as a pure function of
/// <see cref="Supervisor"/>'s current state and the shared clock, with no Avalonia type, so
/// BannerRulesTests can reason about the outcome alone. Plain, exact copy, no emoji: no agreed
/// iconography is in this document set, so none is invented.
/// </summary>
/// <remarks>
/// Colour rides alongside Label/TimeRemaining rather than being composed into them: a visual
/// treatment, not part of the textual model this type carries, and the renderer needs it independently.
/// </remarks>
/// <param name="Label">The pill's label text.</param>
/// <param name="Colour">"ok", "warn" or "bad", the pill's colour treatment per the local-shield UI spec's section 6.</param>
/// <param name="TimeRemaining">"m:ss" while the countdown is live and positive, null otherwise.</param>
public sealed record BannerView(string Label, string Colour, string? TimeRemaining);
