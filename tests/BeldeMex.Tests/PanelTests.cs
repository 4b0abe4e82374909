/*
 * The server check talks to a loopback TCP listener that acts as a Minecraft server, exchanging
 * packets prefixed by a VarInt length. The changelog and update checks get canned HTTP responses.
 * Tests that touch files call Game.Fresh first and assert exact file contents.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BeldeMex.Services;

namespace BeldeMex.Tests;

/// <summary>Server status, changelog, launcher update, repair and full reset.</summary>
public class PanelTests
{
    [Fact]
    public async Task ServerStatusReadsCountsVersionAndValidNames()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Reads the handshake and the status request, answers with the status JSON, then
            // echoes the ping back as the pong. The handshake is returned for inspection.
            byte[] handshake = await ReadPacket(stream);
            await ReadPacket(stream);
            // The sample holds one name carrying a colour code; only the two plain names are
            // expected back.
            byte[] json = Encoding.UTF8.GetBytes("""
                {"version":{"name":"NeoForge 1.21.1"},"players":{"max":50,"online":3,
                 "sample":[{"name":"Steve"},{"name":"§cAdmin"},{"name":"Alex_2"}]}}
                """);
            // Packet id 0, the JSON length as a VarInt, then the bytes; WritePacket adds the outer
            // length.
            await WritePacket(stream, [0x00, .. VarInt(json.Length), .. json]);
            await WritePacket(stream, await ReadPacket(stream));
            return handshake;
        });

        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var info = await ServerStatus.QueryAsync("127.0.0.1", port, CancellationToken.None);
        byte[] handshake = await server;
        listener.Stop();

        Assert.Equal((3, 50, "NeoForge 1.21.1"), (info.Online, info.Max, info.Version));
        Assert.Equal(["Steve", "Alex_2"], info.Players);
        // A status handshake ends with the port as two big-endian bytes, then next state 1: port
        // 51234 gives 0xC8, 0x22, 1.
        Assert.Equal([(byte)(port >> 8), (byte)port, 1], handshake[^3..]);
    }

    /// <summary>
    /// Seven bits per byte, low group first, with the high bit set while more bytes follow: 300
    /// gives 0xAC, 0x02. Only lengths come here, and the loop needs a non-negative value to reach
    /// zero.
    /// </summary>
    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        }
        while (value != 0);
        return [.. bytes];
    }

    private static async Task<byte[]> ReadPacket(Stream stream)
    {
        int length = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            shift += 7;
        }
        while ((one[0] & 0x80) != 0);
        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet);
        return packet;
    }

    private static async Task WritePacket(Stream stream, byte[] packet) => await stream.WriteAsync(VarInt(packet.Length).Concat(packet).ToArray());

    /// <summary>
    /// An entry is dropped for a bad date, an empty version or no non-empty change. An unknown
    /// component gets the generic title, ISO dates become day.month.year, and entries come newest
    /// first.
    /// </summary>
    [Fact]
    public void ChangelogParseKeepsValidEntriesNewestFirst()
    {
        var notes = Changelog.Parse(Encoding.UTF8.GetBytes($$"""
            {"releases":[
              {"component":"pack","version":"1.0","date":"2026-01-08","changes":["  first  ", "", 5]},
              {"component":"launcher","version":"2.0","date":"2026-03-01","changes":["{{new string('x', 2500)}}"]},
              {"component":"other","version":"3.0","date":"01.02.2026","changes":["bad date"]},
              {"component":"pack","version":"","date":"2026-02-01","changes":["no version"]},
              {"component":"pack","version":"4.0","date":"2026-02-01","changes":[""]},
              {"component":"mystery","version":"5.0","date":"2026-02-02","changes":["kept"]},
              "not an object"]}
            """));

        Assert.Equal(["Лаунчер 2.0 · 01.03.2026", "Обновление 5.0 · 02.02.2026", "Сборка 1.0 · 08.01.2026"], notes.Select(n => n.Heading));
        // The 2500-character change comes back 2001 characters long, and changes are trimmed, with
        // empty and non-string items dropped.
        Assert.Equal(2001, notes[0].Changes[0].Length);
        Assert.Equal(["first"], notes[2].Changes);
        // An empty release list, and input one byte over MaxBytes, are both rejected as invalid
        // data.
        Assert.Throws<InvalidDataException>(() => Changelog.Parse("""{"releases":[]}"""u8.ToArray()));
        Assert.Throws<InvalidDataException>(() => Changelog.Parse(new byte[Changelog.MaxBytes + 1]));
    }

    [Fact]
    public async Task ChangelogFetchWritesTheCacheAndRefusesAnInsecureFinalAddress()
    {
        Game.Fresh();
        string json = """{"releases":[{"component":"server","version":"5","date":"2026-05-05","changes":["new world"]}]}""";
        Assert.Empty(Changelog.ReadCache());

        var notes = await Changelog.FetchAsync(new HttpClient(new Handler(_ => Handler.Ok(json))), CancellationToken.None);
        Assert.Equal("Сервер 5 · 05.05.2026", notes[0].Heading);
        Assert.Equal(["new world"], Changelog.ReadCache()[0].Changes);

        var redirected = new Handler(_ =>
        {
            var response = Handler.Ok(json);
            // HttpClient reports the final address in the response's RequestMessage. Here that
            // address is plain http, as after a redirect away from https, and FetchAsync must
            // refuse it.
            response.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "http://updates.example/changelog.json");
            return response;
        });
        await Assert.ThrowsAsync<InvalidDataException>(() => Changelog.FetchAsync(new HttpClient(redirected), CancellationToken.None));
    }

    [Fact]
    public async Task SelfUpdateOffersOnlyANewerVersion()
    {
        static HttpClient Manifest(string version) => new(new Handler(_ => Handler.Ok($$"""
            {"version":"{{version}}","url":"https://launcher.example/BeldeMex.exe","sha256":"ab","notes":"Быстрее","sig":"c2ln"}
            """)));

        // 1.13 is offered, with its version padded to four parts, while 1.12.1 gives null.
        var update = await SelfUpdate.CheckAsync(Manifest("1.13"), "https://launcher.example/update.json", CancellationToken.None);
        Assert.Equal((new Version(1, 13, 0, 0), "https://launcher.example/BeldeMex.exe", "ab", "c2ln"),
            (update!.Version, update.Url, update.Sha256, update.Signature));
        Assert.Contains("Быстрее", update.Notes);
        Assert.Null(await SelfUpdate.CheckAsync(Manifest("1.12.1"), "https://launcher.example/update.json", CancellationToken.None));
    }

    [Fact]
    public async Task RepairMakesTheNextSyncRecheckEveryFileAndApplyTheOverrides()
    {
        Game.Fresh();
        byte[] jar = [1, 2];
        var sync = new PackSync(new HttpClient(Handler.Serve(new() { ["https://cdn.modrinth.com/mods/a-1.jar"] = jar })));
        var pack = Game.Pack("1", [("mods/a-1.jar", jar)], ("overrides/config/x.toml", "pack's"));
        await sync.SyncAsync(pack, new Progress<Progress>());
        string file = Game.File("mods/a-1.jar");
        DateTime stamp = File.GetLastWriteTimeUtc(file);
        // The tampered jar keeps its 2-byte size and its write time, so the second sync leaves it.
        // The config edit survives too, because overrides apply once per pack version.
        File.WriteAllBytes(file, [6, 6]);
        File.SetLastWriteTimeUtc(file, stamp);
        Game.Write("config/x.toml", "broken");

        await sync.SyncAsync(pack, new Progress<Progress>());
        Assert.Equal([6, 6], File.ReadAllBytes(file));
        Assert.Equal("broken", Game.Read("config/x.toml"));

        PackSync.ResetState();
        await sync.SyncAsync(pack, new Progress<Progress>());
        Assert.Equal(jar, File.ReadAllBytes(file));
        Assert.Equal("pack's", Game.Read("config/x.toml"));
    }

    [Fact]
    public void FullResetRefusesAFolderThatIsNotTheGameFolder()
    {
        Game.Fresh();
        // A fresh folder holding only a world isn't accepted as the game folder, so the wipe
        // throws and the world survives.
        Game.Write("saves/world/level.dat", "");

        Assert.Throws<InvalidOperationException>(() => FullReset.WipeGameDir());
        Assert.True(File.Exists(Game.File("saves/world/level.dat")));
    }
}
