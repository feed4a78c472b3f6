// Command line of the stand-in for the Mocha service:
//   MochaServiceStandIn [--passport-port N] [--port N] [--emoticons <dir>] [--updates <dir>]
// It listens on loopback until Ctrl+C.
using Valvaren.StandIn;

var options = new MochaServiceStandInOptions(5001, 1863);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options = args[i] switch
    {
        "--passport-port" => options with { PassportPort = int.Parse(args[i + 1]) },
        "--port" => options with { Port = int.Parse(args[i + 1]) },
        "--emoticons" => options with { EmoticonsDirectory = args[i + 1] },
        "--updates" => options with { UpdatesDirectory = args[i + 1] },
        _ => throw new ArgumentException($"Unknown option {args[i]}.")
    };
}

var standIn = new MochaServiceStandIn(options);
await standIn.StartAsync();
Console.WriteLine($"Mocha service stand-in: --passport https://localhost:{standIn.PassportPort} --server localhost:{standIn.Port}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
await standIn.StopAsync();
