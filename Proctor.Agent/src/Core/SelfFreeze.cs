namespace Proctor.Agent.Core;

// A gap of five seconds or more in this process's own loop means the process itself was frozen.
public static class SelfFreeze
{
    /// <summary>
    /// Five seconds or more counts, so a gap of exactly 5000 ms is a freeze.
    /// </summary>
    public static bool IsFreeze(long ownLoopGapMs) => ownLoopGapMs >= 5000;
}
