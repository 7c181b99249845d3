/*
 * Int-backed enums naming who updates the client and the launcher, and where client state comes
 * from.
 */
namespace BrileTec.Shared.Distribution;

public enum ClientUpdateOwner
{
    Launcher,
    Store,
    StorePreferred
}

public enum LauncherUpdateOwner
{
    Self,
    Store
}

public enum ClientStateSource
{
    Argument,
    Environment,
    LauncherAttached,
    StoreManaged,
    ExecutableDirectory
}
