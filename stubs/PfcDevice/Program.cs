/*
 * Stand-in for the engine unit, not the unit itself: serves the frames of src/PfcSerialReader.cs on
 * one end of a pty pair, so the program or the tests can talk to it on the other end.
 *   socat -d -d pty,raw,echo=0,link=/tmp/pfcA pty,raw,echo=0,link=/tmp/pfcB
 *   dotnet run --project stubs/PfcDevice -- /tmp/pfcB [map file]
 * The map file, in the program's map file text, fills the table store; Ctrl+C stops it.
 */
using PowerFCTuner;
using PowerFCTuner.Stubs;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: PfcDevice PORT [MAPFILE]");
    return 2;
}

var device = new PfcDevice();
if (args.Length == 2)
{
    foreach (var record in PfcDatParser.Parse(File.ReadAllText(args[1]), args[1]).Records.Values)
    {
        device.Tables[record.Id] = record.Payload;
    }
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
Console.WriteLine($"Stand-in engine unit on {args[0]} with {device.Tables.Count} tables; Ctrl+C stops it.");
await device.Start(args[0], stop.Token);
return 0;
