using System;

namespace QuateRen.Core;

/// <summary>
/// Background data tasks may outlive a normal UI session, but not a broken install.
/// A missing lifetime event therefore stops only after one is observed or the
/// setup grace period expires.
/// </summary>
public sealed class BackgroundLifetimePolicy
{
    private bool _observedApp;

    public bool ShouldStop(bool appPresent, TimeSpan elapsed)
    {
        // Latched: once the app has been seen, any later absence stops work.
        _observedApp |= appPresent;
        // Before any sighting, absence is tolerated for three minutes.
        return !appPresent && (_observedApp || elapsed >= TimeSpan.FromMinutes(3));
    }
}
