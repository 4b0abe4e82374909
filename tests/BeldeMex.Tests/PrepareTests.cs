/*
 * Exercises the launcher's preparation path against a temporary game folder and canned HTTP. It
 * covers fetching a pack from the configured URL or from Modrinth with a cached fallback, syncing
 * its downloads and overrides into the game folder, and refusing to install without NeoForge. It
 * also covers the config, settings, signature, wipe and mirror members that path relies on. Each
 * test starts from Game.Fresh, and HTTP is answered by Handler or by the mirror under test.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BeldeMex.Services;

namespace BeldeMex.Tests;

/// <summary>The --prepare chain (launcher.json, pack download, sync, install) and the members it rests on.</summary>
public class PrepareTests
{
    /// <summary>
    /// FetchAsync is expected to request this exact URL when ModrinthProject is vibe-pack, and
    /// Handler matches it by absolute URI.
    /// </summary>
    private const string Versions = "https://api.modrinth.com/v2/project/vibe-pack/version";

    [Fact]
    public async Task PrepareChainFetchesSyncsAndRefusesAPackWithoutNeoForge()
    {
        Game.Fresh();
        var config = LauncherConfig.Load();
        var pack = Game.Pack("1.0", [("mods/a-1.0.jar", [1, 2, 3])]);
        var http = new HttpClient(Handler.Serve(new()
        {
            [config.PackUrl] = pack,
            ["https://cdn.modrinth.com/mods/a-1.0.jar"] = [1, 2, 3],
        }));
        var sync = new PackSync(http);

        // FetchAsync returns the pack bytes from config.PackUrl, and SyncAsync unpacks them into
        // the game folder and returns the parsed index that installation takes.
        var index = await sync.SyncAsync(await sync.FetchAsync(config), new Progress<Progress>());

        Assert.Equal([1, 2, 3], File.ReadAllBytes(Game.File("mods/a-1.0.jar")));
        // Game.Pack declares only a minecraft dependency, so installing must fail with a message
        // naming NeoForge.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new GameRunner().InstallAsync(index, new Progress<Progress>()));
        Assert.Contains("NeoForge", error.Message);
    }

    [Fact]
    public async Task FetchTakesModrinthsPrimaryFileAndFallsBackToTheCachedPack()
    {
        Game.Fresh();
        var config = new LauncherConfig { ModrinthProject = "vibe-pack" };
        // The first listed version wins, and within it the file marked primary, so the result must
        // be new.mrpack's bytes rather than extra.zip or old.mrpack.
        var online = new HttpClient(Handler.Serve(new()
        {
            [Versions] = Encoding.UTF8.GetBytes("""
                [{"files":[{"url":"https://cdn.modrinth.com/extra.zip","primary":false},
                           {"url":"https://cdn.modrinth.com/new.mrpack","primary":true}]},
                 {"files":[{"url":"https://cdn.modrinth.com/old.mrpack","primary":true}]}]
                """),
            ["https://cdn.modrinth.com/new.mrpack"] = [7, 7],
        }));
        var sync = new PackSync(online);
        Assert.Equal([7, 7], await sync.FetchAsync(config));
        Assert.False(sync.UsedOfflinePack);

        // Every request now fails, so the [7, 7] returned here can only come from the copy the
        // online fetch left in the state folder.
        var offline = new PackSync(new HttpClient(new Handler(_ => throw new HttpRequestException("offline"))));
        Assert.Equal([7, 7], await offline.FetchAsync(config));
        Assert.True(offline.UsedOfflinePack);

        // Without the cached pack.mrpack there is nothing to fall back on, and the network error
        // propagates.
        File.Delete(Path.Combine(Paths.StateDir, "pack.mrpack"));
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.FetchAsync(config));
    }

    [Fact]
    public async Task SyncRemovesOlderCopiesOfBundledModsButNotThePlayersJars()
    {
        Game.Fresh();
        Game.Write("mods/tweaks-1.0.jar", "old copy");
        Game.Write("mods/own-mod-2.0.jar", "player's");
        Game.Write("mods/readme.txt", "player's");
        // The bundled tweaks-1.1.jar has the same name as tweaks-1.0.jar before the version, so
        // the older copy is removed, while files with no bundled counterpart stay.
        var pack = Game.Pack("2", [], ("overrides/mods/tweaks-1.1.jar", "bundled"));

        // An empty map is enough because the pack lists no downloads; any request would get a 404.
        await new PackSync(new HttpClient(Handler.Serve(new()))).SyncAsync(pack, new Progress<Progress>());

        Assert.False(File.Exists(Game.File("mods/tweaks-1.0.jar")));
        Assert.Equal("bundled", Game.Read("mods/tweaks-1.1.jar"));
        Assert.True(File.Exists(Game.File("mods/own-mod-2.0.jar")));
        Assert.True(File.Exists(Game.File("mods/readme.txt")));
    }

    [Fact]
    public void LauncherConfigWritesDefaultsThenReadsTheFile()
    {
        Game.Fresh();
        string file = Path.Combine(Paths.StateDir, "launcher.json");

        // With no launcher.json yet, Load returns the defaults and writes them out with PascalCase
        // keys.
        Assert.Equal("modpack.example:25565", LauncherConfig.Load().Server);
        Assert.Contains("\"Server\"", File.ReadAllText(file));

        // Lower-case keys still bind, so matching on read ignores case.
        File.WriteAllText(file, """{"server":"play.test:25570","modrinthProject":"p"}""");
        var config = LauncherConfig.Load();
        // play.test:25570 splits at the colon into ("play.test", 25570).
        Assert.Equal(("play.test", 25570), config.ParseServer());
        Assert.Equal("p", config.ModrinthProject);

        // Unparseable JSON falls back to the defaults instead of throwing.
        File.WriteAllText(file, "{ broken");
        Assert.Equal("modpack.example:25565", LauncherConfig.Load().Server);
    }

    [Fact]
    public void UserSettingsSurviveSaveAndLoad()
    {
        Game.Fresh();
        Assert.Equal("High", UserSettings.Load().Graphics);

        var settings = new UserSettings { RamMb = 6144, Graphics = "Low", Username = "Steve", ProtectedToken = "c2VjcmV0" };
        settings.Save();
        var loaded = UserSettings.Load();
        // ClientToken is not set here, so comparing it checks that Save stores whatever value the
        // new object started with.
        Assert.Equal((6144, "Low", "Steve", "c2VjcmV0", settings.ClientToken),
            (loaded.RamMb, loaded.Graphics, loaded.Username, loaded.ProtectedToken, loaded.ClientToken));

        // A corrupt file loads as default settings, whose Username is null.
        File.WriteAllText(Path.Combine(Paths.StateDir, "settings.json"), "not json");
        Assert.Null(UserSettings.Load().Username);
    }

    [Fact]
    public void SignatureVerifiesOnlyTheSignedBytesWithTheRightKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // Sign and Verify are checked with a fresh P-256 key pair over the bytes UpdatePayload
        // builds.
        byte[] data = Signature.UpdatePayload("1.13.0.0", "ABCDEF");
        string sig = Signature.Sign(data, key.ExportPkcs8PrivateKey());

        Assert.True(Signature.Verify(data, sig, publicKey));
        byte[] changed = (byte[])data.Clone();
        changed[^1] ^= 1;
        Assert.False(Signature.Verify(changed, sig, publicKey));
        // Without the test's public key, the two-argument overload must reject the signature, and
        // malformed base64 or a wrong key string return false rather than throw.
        Assert.False(Signature.Verify(data, sig));
        Assert.False(Signature.Verify(data, "not base64!", publicKey));
        Assert.False(Signature.Verify(data, sig, "AAAA"));
    }

    [Fact]
    public void WipeDeletesEverythingButStopsAtLinkedFolders()
    {
        string root = Path.Combine(Game.Fresh(), "wipe");
        string outside = Path.Combine(Paths.GameDir, "outside");
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "");
        File.WriteAllText(Path.Combine(root, "a", "b", "locked.txt"), "");
        // The read-only file checks that it does not stop the wipe, and the link checks that Wipe
        // removes the link without entering the folder it points to.
        File.SetAttributes(Path.Combine(root, "a", "b", "locked.txt"), FileAttributes.ReadOnly);
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), outside);

        Assert.Empty(FullReset.Wipe(root));

        Assert.False(Directory.Exists(root));
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
    }

    [Fact]
    public async Task NeoForgeMirrorRefusesMavenRequestsBeforeAManifestIsLoaded()
    {
        // The mirror is the HttpClient's own handler; until ConfigureAsync has loaded a manifest
        // it throws for maven URLs, and ConfigureAsync rejects a version containing a
        // parent-directory segment.
        var mirror = new NeoForgeMirror(Game.Fresh());
        var http = new HttpClient(mirror);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            http.GetAsync("https://maven.neoforged.net/releases/net/neoforged/neoforge/21.1.1/neoforge-21.1.1-installer.jar"));
        await Assert.ThrowsAsync<InvalidDataException>(() => mirror.ConfigureAsync("21.1.1/../x", CancellationToken.None));
    }
}
