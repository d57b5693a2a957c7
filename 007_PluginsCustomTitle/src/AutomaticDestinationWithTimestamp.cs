/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder; both values are set once
 * by the constructor and exposed only through read-only properties.
 */
using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    private readonly AutomaticDestination automaticDestination;

    private readonly DateTime timestamp;

    public AutomaticDestination AutomaticDestination => automaticDestination;

    public DateTime Timestamp => timestamp;

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        this.automaticDestination = automaticDestination;
        this.timestamp = timestamp;
    }
}
