// A stand-in for the Time Gates Windows service, which is not in this repository. It serves the
// named pipe the desktop talks to (GatesScreenTime unless another name is given), one JSON line in
// and one LocalResponse JSON line back per connection, from a state file in the shape of a
// LocalResponse that a person may edit while the desktop runs. It has no family server, no Windows
// updates and no web console: what needs them is answered Ok with nothing more (a sign-in asks for an
// address on portal.example, which leads nowhere).
//
//     dotnet run --project stubs/GatesService -- stubs/GatesService/sample-state.json [pipe name]
using Gates.Stubs;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: GatesService <state.json> [pipe name]");
    return 2;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
await new GatesService(args[0], args.Length > 1 ? args[1] : GatesService.PipeName).RunAsync(stop.Token);
return 0;
