// Starts the sign-in stand-in (see SignInServiceStandIn.cs) until Ctrl+C:
//   dotnet run --project stubs/SignInService -- [--port N] [--pair CODE=userId:DisplayName ...]
// Point the client at the printed address with GALTAREX_ACCOUNTS_URL.
using SignInService;

var port = 0;
var pairs = new List<(string Code, string UserId, string Name)>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var parsed))
    {
        port = parsed;
    }
    else if (args[i] == "--pair" && i + 1 < args.Length && args[++i].Split('=', 2) is [var code, var who]
             && who.Split(':', 2) is [var userId, var name])
    {
        pairs.Add((code, userId, name));
    }
    else
    {
        Console.Error.WriteLine("usage: SignInService [--port N] [--pair CODE=userId:DisplayName ...]");
        return 2;
    }
}

await using var service = new SignInServiceStandIn(port);
foreach (var (code, userId, name) in pairs)
    service.Pair(code, userId, name, DateTime.UtcNow.AddDays(30));
Console.WriteLine($"SIGNIN listening at {service.BaseUrl} ({pairs.Count} paired code(s))");
Console.WriteLine($"SIGNIN point the game at it: GALTAREX_ACCOUNTS_URL={service.BaseUrl}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
