using Proctor.Shared;

namespace Proctor.Agent.Core;

// What the banner shows. Pure math, so the text is testable without Avalonia: the window owns
// nothing about what it displays.
public static class BannerState
{
    public static BannerView From(
        SessionState state, long secondsRemaining, string username, string displayName, string room)
    {
        // Any state other than Secure or Reconnecting, including a value added later, falls to the
        // red warning rather than to a reassuring colour.
        var (glyph, colour) = state switch
        {
            SessionState.Secure => ("● SECURE", "#1e8e3e"),
            SessionState.Reconnecting => ("● RECONNECTING", "#f9ab00"),
            _ => ("● NOT SECURE - RAISE YOUR HAND", "#c5221f")
        };
        var remaining = FormatRemaining(secondsRemaining);
        var text = $"{glyph}   {username}  {displayName}   Rm {room}   {remaining} left";
        return new BannerView(text, colour, remaining);
    }

    private static string FormatRemaining(long seconds)
    {
        // A negative count, as when the deadline has passed, shows "0:00" rather than a minus
        // sign.
        if (seconds < 0) seconds = 0;
        var time = TimeSpan.FromSeconds(seconds);
        // Hours are not wrapped at 24: 90061 seconds gives "25:01", since the days part is folded
        // into TotalHours.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{(int)time.TotalHours}:{time.Minutes:D2}");
    }
}
