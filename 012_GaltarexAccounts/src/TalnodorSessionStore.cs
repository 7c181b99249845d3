namespace Galtarex.Accounts;

/// <summary>The signed-in session on disk: <c>talnodor-session.json</c> under the accounts directory.</summary>
public sealed class TalnodorSessionStore
{
    private readonly string _path;

    public TalnodorSessionStore(string directory)
    {
        _path = Path.Combine(directory, "talnodor-session.json");
    }

    /// <summary>The stored session, expired or not; null when none is stored.</summary>
    public TalnodorSession? Load() =>
        AccountFiles.Read<TalnodorSession>(_path) is { UserId.Length: > 0 } session ? session : null;

    public void Save(TalnodorSession session) => AccountFiles.Write(_path, session);

    public void Clear() => File.Delete(_path);
}
