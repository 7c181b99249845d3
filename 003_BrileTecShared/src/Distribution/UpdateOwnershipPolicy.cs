namespace BrileTec.Shared.Distribution
{
    /// <summary>
    /// An int enum with explicit values; Argument is 0 and so is the default source.
    /// </summary>
    public enum ClientStateSource
    {
        Argument = 0,
        Environment = 1,
        LauncherAttached = 2,
        StoreManaged = 3,
        ExecutableDirectory = 4
    }

    /// <summary>Resolved client-release owner. Store uses its own regular release cadence.</summary>
    public enum ClientUpdateOwner
    {
        /// <summary>
        /// Launcher is 0 and so is the default owner.
        /// </summary>
        Launcher = 0,
        Store = 1,
        StorePreferred = 2
    }

    /// <summary>Launcher is always the certified path even when a marked Store copy never delivers it.</summary>
    public enum LauncherUpdateOwner
    {
        Self = 0,
        Store = 1
    }
}
