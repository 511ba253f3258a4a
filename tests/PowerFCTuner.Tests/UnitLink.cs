/*
 * Starts socat joining two ptys linked in a fresh temp folder, waits for both links, then serves
 * end B with the fixture's PfcDevice while tests open A. Dispose stops the serving loop before
 * killing socat and deleting the folder.
 */
using System.Diagnostics;
using PowerFCTuner.Stubs;

namespace PowerFCTuner.Tests;

/// <summary>
/// A socat pty pair with the stand-in engine unit serving one end; the reader opens Port, the other.
/// </summary>
public sealed class UnitLink : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pfc-link").FullName;
    private readonly Process _socat;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _serving;

    public UnitLink()
    {
        Port = Path.Combine(_folder, "A");
        var devicePort = Path.Combine(_folder, "B");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={devicePort}");
        // Waits up to 100 times 50 ms, five seconds, for socat to create both links.
        for (var i = 0; i < 100 && !(File.Exists(Port) && File.Exists(devicePort)); i++)
        {
            Thread.Sleep(50);
        }

        _serving = Device.Start(devicePort, _stop.Token);
    }

    public PfcDevice Device { get; } = new();
    public string Port { get; }

    public void Dispose()
    {
        _stop.Cancel();
        _serving.Wait(TimeSpan.FromSeconds(2));
        _socat.Kill();
        _socat.WaitForExit(2000);
        Directory.Delete(_folder, true);
    }
}
