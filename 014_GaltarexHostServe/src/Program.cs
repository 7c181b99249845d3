using System.Net.Sockets;
using Galtarex.Contracts;

namespace Galtarex.Host.Serve;

/// <summary>
/// The match server's start: reads the command line, loads the named scenario and serves one
/// match until it ends or Ctrl+C. Exit codes: those of <see cref="MatchServer.RunAsync"/> (0 the
/// Master won or the tick limit, 3 the challengers won, 4 aborted, 5 the tick failed), 1 a server
/// that could not start, 2 a bad option or scenario.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var options = ServeOptions.Parse(args);
        if (options.Help)
        {
            foreach (var line in ServeOptions.Usage)
                Console.WriteLine(line);
            return 0;
        }
        if (options.Error.Length > 0)
        {
            Console.Error.WriteLine($"Galtarex.Host.Serve: {options.Error}");
            foreach (var line in ServeOptions.Usage)
                Console.Error.WriteLine(line);
            return 2;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        try
        {
            using var server = new MatchServer(options, ScenarioLoader.LoadNamed(options.ScenarioName),
                GaltarexTelemetryConfig.FromEnvironment(), GaltarexSocialConfig.FromEnvironment());
            return await server.RunAsync(stop.Token);
        }
        catch (ScenarioFormatException exception)
        {
            Console.Error.WriteLine($"Galtarex.Host.Serve: {exception.Message}");
            return 2;
        }
        catch (Exception exception) when (exception is InvalidOperationException or SocketException)
        {
            Console.Error.WriteLine($"Galtarex.Host.Serve: {exception.Message}");
            return 1;
        }
    }
}
