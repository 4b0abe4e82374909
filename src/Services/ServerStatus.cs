/*
 * Two helpers that share this file. ServerStatus opens a TCP connection, sends a handshake and a
 * status request framed by SendAsync and WriteVarInt, reads back one JSON status document, then
 * times a ping round trip, and Parse turns the JSON into a ServerInfo. Shaders loads shaders.json
 * from the game directory; MigrateRenames moves per-pack settings files to current names, deletes
 * duplicate pack copies and rewrites a renamed selection, while EnsureSelected writes the default
 * pack when the current selection is empty or missing on disk. The selection lives in
 * iris.properties, which ReadPack and WritePack handle line by line in Latin-1 with
 * properties-style escaping.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeldeMex.Services;

public sealed record ServerInfo(int Online, int Max, IReadOnlyList<string> Players, string Version, int PingMs);

/// <summary>
/// Server List Ping (Java edition): player counts, a sample of who is on, the server version and the round trip.
/// </summary>
public static class ServerStatus
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the largest JSON body QueryAsync will allocate.
    /// </summary>
    private const int MaxResponse = 1 << 20;

    public static async Task<ServerInfo> QueryAsync(string host, int port, CancellationToken ct)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One linked token bounds the connect and every read and write at three seconds in total,
        // and it also ends early when the caller cancels.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));

        using TcpClient client = new();
        await client.ConnectAsync(host, port, timeout.Token);
        using NetworkStream stream = client.GetStream();

        // Handshake (next state 1: status), then a status request: two empty packets.
        var handshake = new MemoryStream();
        WriteVarInt(handshake, 0x00);
        WriteVarInt(handshake, 763); // protocol
        WriteString(handshake, host);
        // The port goes out as a big-endian unsigned short, e.g. 25565 becomes 0x63 0xDD.
        handshake.WriteByte((byte)(port >> 8));
        handshake.WriteByte((byte)port);
        WriteVarInt(handshake, 1);
        await SendAsync(stream, handshake.ToArray(), timeout.Token);

        // A status request is the packet id 0x00 with no fields; framing turns it into the two
        // bytes 0x01 0x00.
        await SendAsync(stream, [0x00], timeout.Token);

        _ = await ReadVarIntAsync(stream, timeout.Token); // packet length
        _ = await ReadVarIntAsync(stream, timeout.Token); // packet id, always 0x00 for the response
        // This third VarInt is the byte length of the JSON string inside the response packet, not
        // a packet header.
        int length = await ReadVarIntAsync(stream, timeout.Token);
        if (length <= 0 || length > MaxResponse) throw new InvalidDataException("Bad status response");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, timeout.Token);

        // The watch starts only after the status body has been read, so the reported ping covers
        // just the ping packet's round trip.
        var watch = Stopwatch.StartNew();
        await SendAsync(stream, [0x01, 0, 0, 0, 0, 0, 0, 0, 0], timeout.Token); // ping with the 8-byte payload the server echoes
        _ = await ReadVarIntAsync(stream, timeout.Token);
        _ = await ReadVarIntAsync(stream, timeout.Token);
        var pong = new byte[8];
        // The echoed payload is read to finish the exchange but is not compared with what was
        // sent.
        await stream.ReadExactlyAsync(pong, timeout.Token);
        watch.Stop();

        return Parse(body, (int)watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Fields that are absent or of the wrong JSON type leave their defaults: 0 for the counts, an
    /// empty list and an empty version.
    /// </summary>
    private static ServerInfo Parse(byte[] json, int ping)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var online = 0;
        var max = 0;

        // A server that reports a player count but no sample gets an empty list.
        var players = new List<string>();
        if (root.TryGetProperty("players", out JsonElement p))
        {
            if (p.TryGetProperty("online", out JsonElement o) && o.TryGetInt32(out int count)) online = count;
            if (p.TryGetProperty("max", out JsonElement m) && m.TryGetInt32(out int limit)) max = limit;
            if (p.TryGetProperty("sample", out JsonElement s) && s.ValueKind == JsonValueKind.Array)
                // Sample entries are free-form text; only what looks like a valid player name is kept.
                foreach (JsonElement e in s.EnumerateArray())
                    if (e.TryGetProperty("name", out JsonElement n))
                    {
                        string? name = n.GetString();
                        // A name is kept only if it is 1 to 16 characters of ASCII letters, digits
                        // or '_'; a sample line such as "§aWelcome!" is dropped.
                        if (name is { Length: > 0 and <= 16 } && name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_')) players.Add(name);
                    }
        }

        string version = root.TryGetProperty("version", out JsonElement v) && v.TryGetProperty("name", out JsonElement versionName)
            ? versionName.GetString() ?? "" : "";

        return new ServerInfo(online, max, players, version, ping);
    }

    private static async Task SendAsync(Stream stream, byte[] packet, CancellationToken ct)
    {
        var framed = new MemoryStream();
        // Each packet is prefixed with its length as a VarInt, e.g. the 9-byte ping packet gets
        // the prefix 0x09.
        WriteVarInt(framed, packet.Length);
        framed.Write(packet);
        await stream.WriteAsync(framed.ToArray(), ct);
    }

    private static void WriteVarInt(Stream s, int value)
    {
        // The cast to uint lets the shift reach zero, so a negative value is written as five bytes
        // instead of looping forever.
        var v = (uint)value;
        do
        {
            // Seven bits go out per byte, low group first, with the top bit set while more follow:
            // 763 (0x2FB) is written as 0xFB 0x05.
            var b = (byte)(v & 0x7F);
            v >>= 7;
            if (v != 0) b |= 0x80;
            s.WriteByte(b);
        }
        while (v != 0);
    }

    private static void WriteString(Stream s, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // The prefix counts UTF-8 bytes, not characters, so a non-ASCII host name gets a longer
        // prefix than its character count.
        WriteVarInt(s, bytes.Length);
        s.Write(bytes);
    }

    private static async Task<int> ReadVarIntAsync(Stream s, CancellationToken ct)
    {
        var value = 0;
        var one = new byte[1];
        // At most five bytes are read (shifts 0 to 28); a fifth byte that still has its
        // continuation bit set ends in the exception.
        for (var shift = 0; shift < 35; shift += 7)
        {
            await s.ReadExactlyAsync(one, ct);
            value |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) return value;
        }
        throw new InvalidDataException("VarInt is too long");
    }
}

/// <summary>
/// Keeps the shader pack selection in <c>iris.properties</c> in line with the shipped <c>shaders.json</c>: renamed
/// packs carry their settings and selection over, and a default is picked when nothing valid is selected.
/// </summary>
public static class Shaders
{
    private sealed record Manifest(string Default, Dictionary<string, string> Renames);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static Manifest? Load(string gameDir)
    {
        string path = Path.Combine(gameDir, "config", "beldemex", "shaders.json");
        // A missing file or malformed JSON gives null, so both public methods then do nothing;
        // only JsonException is caught, other exceptions reach the caller.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(path), Json) : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Pack renames are data in <c>shaders.json</c>, not code. Legacy name → current name.</summary>
    public static void MigrateRenames(string gameDir)
    {
        IReadOnlyDictionary<string, string>? renames = Load(gameDir)?.Renames;
        if (renames is null || renames.Count == 0) return;
        string packs = Path.Combine(gameDir, "shaderpacks");

        foreach ((string legacy, string current) in renames)
        {
            string legacyFile = Path.Combine(packs, $"{legacy}.txt"), currentFile = Path.Combine(packs, $"{current}.txt");
            // A settings file already present under the current name is left as it is, and the
            // legacy one stays too.
            if (File.Exists(legacyFile) && !File.Exists(currentFile))
                File.Move(legacyFile, currentFile); // the pack's settings follow it to the new name

            string legacyDir = Path.Combine(packs, legacy), currentDir = Path.Combine(packs, current);
            // These paths are checked as files, so this covers pack archives that exist under both
            // names; the legacy copy is deleted only when the contents match.
            if (File.Exists(legacyDir) && File.Exists(currentDir) && SameContent(legacyDir, currentDir))
            { File.Delete(legacyDir); Log.Write($"Removed old shader copy {legacy}"); }
        }

        string props = Path.Combine(gameDir, "config", "iris.properties");
        string? selected = ReadPack(props);
        // The selection is rewritten only when it exactly matches a legacy key in the manifest.
        if (selected is not null && renames.TryGetValue(selected, out string? to)) WritePack(props, to);
    }

    /// <summary>Pre-select the default pack when the player has no valid selection (absent or its file missing).</summary>
    public static void EnsureSelected(string gameDir)
    {
        string? pack = Load(gameDir)?.Default;
        if (string.IsNullOrEmpty(pack)) return;
        string props = Path.Combine(gameDir, "config", "iris.properties");
        // Without an existing iris.properties nothing is written, since WritePack reads the file
        // before writing it.
        if (!File.Exists(props)) return;
        string? selected = ReadPack(props);
        if (string.IsNullOrEmpty(selected) || !Exists(gameDir, selected)) WritePack(props, pack);
    }

    private static bool SameContent(string a, string b)
    {
        // Files of different length are rejected before either one is hashed.
        if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using FileStream left = File.OpenRead(a), right = File.OpenRead(b);
        return SHA1.HashData(left).AsSpan().SequenceEqual(SHA1.HashData(right));
    }

    private static bool Exists(string gameDir, string pack)
    {
        string inPacks = Path.Combine(gameDir, "shaderpacks", pack);
        return File.Exists(inPacks) || Directory.Exists(inPacks);
    }

    private static string? ReadPack(string props)
    {
        if (!File.Exists(props)) return null;
        foreach (string line in File.ReadAllLines(props, Encoding.Latin1))
        {
            int split = line.IndexOf('=');
            // The first line whose key, trimmed, is shaderPack wins; split > 0 skips lines that
            // begin with '='.
            if (split > 0 && line[..split].Trim() == "shaderPack") return Unescape(line[(split + 1)..].TrimStart());
        }
        return null;
    }

    private static void WritePack(string props, string pack)
    {
        List<string> lines = [.. File.ReadAllLines(props, Encoding.Latin1)];
        string entry = "shaderPack=" + Escape(pack);
        // The first shaderPack line is replaced in place and the other lines keep their order; the
        // entry is appended when no such line exists.
        int at = lines.FindIndex(l => { int s = l.IndexOf('='); return s > 0 && l[..s].Trim() == "shaderPack"; });
        if (at >= 0) lines[at] = entry; else lines.Add(entry);
        File.WriteAllLines(props, lines, Encoding.Latin1);
        Log.Write($"Shader pack set to {pack}");
    }

    private static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s)
        {
            // These characters act as separators or comment markers in a properties file, so they
            // are backslash-escaped.
            if (ch is '\\' or ':' or '=' or '#' or '!') sb.Append('\\').Append(ch);
            else if (ch is < ' ' or > '~') sb.Append($"\\u{(int)ch:x4}");
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            if (c == 'u' && i + 4 < s.Length && int.TryParse(s.AsSpan(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out int code))
            { sb.Append((char)code); i += 4; continue; }
            sb.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', 'f' => '\f', _ => c });
        }
        return sb.ToString();
    }
}
