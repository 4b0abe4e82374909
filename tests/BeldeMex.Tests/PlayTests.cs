/*
 * Each test runs one step Play relies on, against a fake HTTP handler routed by path and body or
 * against a fresh game folder. It then asserts exact results. Several run a step twice to pin that
 * changes happen once per pack version or policy, and that the player's later edits survive.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using BeldeMex.Services;

namespace BeldeMex.Tests;

/// <summary>Sign-in and what Play runs before the game starts.</summary>
public class PlayTests
{
    [Fact]
    public async Task ElyAuthSignsInAsksForTheCodeAndTellsRefusalsFromOutages()
    {
        // Answers like Ely.by. The password joined to the code with a colon signs in, and the bare
        // password gets the two-factor refusal. Any other password is refused as wrong, refresh is
        // refused, and every other path is unavailable.
        var auth = new ElyAuth(new HttpClient(new Handler(r =>
        {
            string body = r.Content!.ReadAsStringAsync().Result;
            return r.RequestUri!.AbsolutePath switch
            {
                "/auth/authenticate" when body.Contains("\"pw:123456\"") =>
                    Handler.Ok("""{"accessToken":"at","clientToken":"ct","selectedProfile":{"id":"uuid","name":"Steve"}}"""),
                "/auth/authenticate" when body.Contains("\"pw\"") =>
                    Handler.Status(HttpStatusCode.Unauthorized, """{"errorMessage":"Account protected with two factor auth."}"""),
                "/auth/authenticate" =>
                    Handler.Status(HttpStatusCode.Unauthorized, """{"errorMessage":"Invalid credentials. Invalid username or password."}"""),
                "/auth/refresh" => Handler.Status(HttpStatusCode.Unauthorized, """{"errorMessage":"Token expired."}"""),
                _ => Handler.Status(HttpStatusCode.ServiceUnavailable),
            };
        })));

        // The padded code is trimmed before being joined to the password; a null code raises the
        // two-factor refusal.
        Assert.Equal(new ElySession("at", "ct", "uuid", "Steve"), await auth.LoginAsync("steve", "pw", " 123456 ", "ct"));
        Assert.True((await Assert.ThrowsAsync<ElyAuthException>(() => auth.LoginAsync("steve", "pw", null, "ct"))).NeedsTotp);
        var refused = await Assert.ThrowsAsync<ElyAuthException>(() => auth.LoginAsync("steve", "bad", "", "ct"));
        // A wrong password gives a localised message and doesn't ask for a code.
        Assert.Equal(("Неверный логин или пароль", false), (refused.Message, refused.NeedsTotp));
        // A 401 from refresh is a refusal and gives null. The 503 from validate is an outage and
        // throws, which MainWindow's session check treats as keeping the session.
        Assert.Null(await auth.RefreshAsync("at", "ct"));
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.ValidateAsync("at"));
    }

    [Fact]
    public async Task SyncLandsCheckedFilesAppliesOverridesOncePerVersionAndDropsWhatLeftTheIndex()
    {
        Game.Fresh();
        byte[] a = [1], b = [2];
        var served = new Dictionary<string, byte[]> { ["https://cdn.modrinth.com/mods/a-1.jar"] = a, ["https://cdn.modrinth.com/mods/b-1.jar"] = b };
        var sync = new PackSync(new HttpClient(Handler.Serve(served)));
        var progress = new Progress<Progress>();
        Game.Write("options.txt", "player's");

        // Version 1 installs both jars. The pack's options.txt doesn't replace the player's, and
        // client-overrides land in the game folder like overrides.
        await sync.SyncAsync(Game.Pack("1", [("mods/a-1.jar", a), ("mods/b-1.jar", b)],
            ("overrides/options.txt", "pack's"), ("client-overrides/config/x.toml", "v1")), progress);
        Assert.Equal(a, File.ReadAllBytes(Game.File("mods/a-1.jar")));
        Assert.Equal(b, File.ReadAllBytes(Game.File("mods/b-1.jar")));
        Assert.Equal(("player's", "v1"), (Game.Read("options.txt"), Game.Read("config/x.toml")));

        Game.Write("config/x.toml", "edited");
        // Version 1 again: the player's edit survives, and b, gone from the index, is deleted.
        // Version 2 then applies the overrides again.
        await sync.SyncAsync(Game.Pack("1", [("mods/a-1.jar", a)], ("overrides/config/x.toml", "v1")), progress);
        Assert.Equal("edited", Game.Read("config/x.toml"));
        Assert.False(File.Exists(Game.File("mods/b-1.jar")));

        await sync.SyncAsync(Game.Pack("2", [("mods/a-1.jar", a)], ("overrides/config/x.toml", "v2")), progress);
        Assert.Equal("v2", Game.Read("config/x.toml"));

        served["https://cdn.modrinth.com/mods/c-1.jar"] = [9];
        // The served bytes differ from the index's file, so the sync throws and leaves no file
        // behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.SyncAsync(Game.Pack("3", [("mods/c-1.jar", [3])]), progress));
        Assert.False(File.Exists(Game.File("mods/c-1.jar")));
        // An override path leaving the game folder and a file aimed at the launcher's own state
        // are both rejected, and nothing lands outside.
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.SyncAsync(Game.Pack("3", [], ("overrides/../evil.txt", "x")), progress));
        await Assert.ThrowsAsync<InvalidDataException>(() => sync.SyncAsync(Game.Pack("3", [(".launcher/pack-state.json", a)]), progress));
        Assert.False(File.Exists(Path.Combine(Paths.GameDir, "..", "evil.txt")));
    }

    [Fact]
    public void KeybindsAndPacksMoveOnceAndLeaveThePlayersChoices()
    {
        Game.Fresh();
        // Each rule moves a key from a default to a new key. Jump is still on space and moves to
        // j; sneak is already on x, not its default, so it stays.
        Game.Write("config/beldemex/keybinds.json", """
            [{"key":"key.jump","from":"key.keyboard.space","to":"key.keyboard.j"},
             {"key":"key.sneak","from":"key.keyboard.left.shift","to":"key.keyboard.c"}]
            """);
        // Extra goes just before Base. Absent has no file in resourcepacks and is skipped.
        Game.Write("config/beldemex/resourcepacks.json", """
            [{"pack":"file/Extra.zip","before":"file/Base.zip"},{"pack":"file/Absent.zip"}]
            """);
        Game.Write("resourcepacks/Extra.zip", "");
        Game.Write("options.txt", "key_key.jump:key.keyboard.space\nkey_key.sneak:key.keyboard.x\nresourcePacks:[\"vanilla\",\"file/Base.zip\"]\n");

        Keybinds.Apply();
        Keybinds.EnablePacks();
        Assert.Equal(["key_key.jump:key.keyboard.j", "key_key.sneak:key.keyboard.x", "resourcePacks:[\"vanilla\",\"file/Extra.zip\",\"file/Base.zip\"]"],
            File.ReadAllLines(Game.File("options.txt")));

        // The player restores both keys and drops the packs; a second run changes nothing, so each
        // move happens once.
        string undone = "key_key.jump:key.keyboard.space\nkey_key.sneak:key.keyboard.left.shift\nresourcePacks:[\"vanilla\"]\n";
        Game.Write("options.txt", undone);
        Keybinds.Apply();
        Keybinds.EnablePacks();
        Assert.Equal(undone, Game.Read("options.txt"));
    }

    [Fact]
    public void ResourcePolicyOrdersManagedPacksAndArchivesRetiredOnes()
    {
        Game.Fresh();
        Game.Write("resourcepacks/Old.zip", "old");
        string oldHash = Convert.ToHexString(SHA512.HashData("old"u8));
        // Managed.zip is derived from a source pack whose hash the policy gives in uppercase.
        var source = new MemoryStream();
        using (var zip = new ZipArchive(source, ZipArchiveMode.Create))
        using (var lang = new StreamWriter(zip.CreateEntry("assets/x/lang/en_us.json").Open())) lang.Write("""{"a":"b"}""");
        byte[] baseZip = source.ToArray();
        Directory.CreateDirectory(Game.File("config/beldemex/resourcepack-sources"));
        File.WriteAllBytes(Game.File("config/beldemex/resourcepack-sources/Base.zip"), baseZip);
        // Managed is ordered ahead of Missing, Old is retired by hash, and Managed is derived from
        // Base. Offset 6 is the b in {"a":"b"}; the patch removes that byte and inserts its
        // payload, and the final assertion checks the result.
        Game.Write("config/beldemex/resourcepacks-policy.json", $$"""
            {"revision":"r1","order":["file/Managed.zip","file/Missing.zip"],"retired":[{"pack":"file/Old.zip","sha512":"{{oldHash}}"}],
             "disablePotato":[],"disableLow":[],"derivedPacks":[{"source":"config/beldemex/resourcepack-sources/Base.zip",
             "sha512":"{{Convert.ToHexString(SHA512.HashData(baseZip))}}","pack":"file/Managed.zip","entries":[{"entry":"assets/x/lang/en_us.json",
             "sha256":"{{Convert.ToHexString(SHA256.HashData("""{"a":"b"}"""u8))}}","patches":[{"offset":6,"remove":1,"insertBase64":"Yw=="}]}]}]}
            """);
        Game.Write("options.txt", "resourcePacks:[\"file/Mine.zip\",\"file/Old.zip\",\"vanilla\"]\nincompatibleResourcePacks:[\"file/Old.zip\",\"file/Mine.zip\"]\n");

        ResourcePacks.Apply();

        // Vanilla moves first and Managed follows. Missing has no file and is left out, Old leaves
        // both lists, and Mine stays.
        Assert.Equal(["resourcePacks:[\"vanilla\",\"file/Managed.zip\",\"file/Mine.zip\"]", "incompatibleResourcePacks:[\"file/Mine.zip\"]"],
            File.ReadAllLines(Game.File("options.txt")));
        Assert.False(File.Exists(Game.File("resourcepacks/Old.zip")));
        // The retired pack is moved into a backup folder named after the policy revision.
        Assert.True(File.Exists(Path.Combine(Paths.StateDir, "resourcepack-backups", "r1", "Old.zip")));
        using var managed = ZipFile.OpenRead(Game.File("resourcepacks/Managed.zip"));
        Assert.Equal("""{"a":"c"}""", new StreamReader(managed.GetEntry("assets/x/lang/en_us.json")!.Open()).ReadToEnd());
    }

    [Fact]
    public void ShaderRenamesCarryTheSelectionAndAMissingSelectionGetsTheDefault()
    {
        Game.Fresh();
        Game.Write("config/beldemex/shaders.json", """{"default":"BSL v9.zip","renames":{"BSL v8.zip":"BSL v9.zip"}}""");
        Game.Write("shaderpacks/BSL v8.zip", "same");
        Game.Write("shaderpacks/BSL v9.zip", "same");
        Game.Write("shaderpacks/BSL v8.zip.txt", "settings");
        Game.Write("config/iris.properties", "enableShaders=true\nshaderPack=BSL v8.zip\n");

        // Both zips hold the same bytes, so the migration carries the settings file to the new
        // name, deletes the old zip and rewrites the selection.
        Shaders.MigrateRenames(Paths.GameDir);
        Assert.Equal("settings", Game.Read("shaderpacks/BSL v9.zip.txt"));
        Assert.False(File.Exists(Game.File("shaderpacks/BSL v8.zip")));
        Assert.Equal(["enableShaders=true", "shaderPack=BSL v9.zip"], File.ReadAllLines(Game.File("config/iris.properties")));

        // The selected pack isn't there, so EnsureSelected falls back to the default.
        Game.Write("config/iris.properties", "shaderPack=Gone\\:1.zip\n");
        Shaders.EnsureSelected(Paths.GameDir);
        Assert.Equal(["shaderPack=BSL v9.zip"], File.ReadAllLines(Game.File("config/iris.properties")));
    }

    [Fact]
    public void GraphicsPresetsRewriteOptionsAndAHigherPresetRestoresDroppedPacks()
    {
        Game.Fresh();
        Game.Write("options.txt", "renderDistance:20\nresourcePacks:[\"vanilla\",\"file/FreshAnimations_v1.zip\",\"file/Mine.zip\"]\n");

        GraphicsPresets.Apply(Paths.GameDir, GraphicsPreset.Potato);
        string[] potato = File.ReadAllLines(Game.File("options.txt"));
        // Potato lowers render distance to 5, drops the animations pack and adds a simulation
        // distance line.
        Assert.Equal(["renderDistance:5", "resourcePacks:[\"vanilla\",\"file/Mine.zip\"]", "simulationDistance:5"], potato[..3]);

        GraphicsPresets.Apply(Paths.GameDir, GraphicsPreset.High);
        string[] high = File.ReadAllLines(Game.File("options.txt"));
        // High sets 12 and puts the dropped pack back in its old place beside the player's Mine.
        Assert.Equal(["renderDistance:12", "resourcePacks:[\"vanilla\",\"file/FreshAnimations_v1.zip\",\"file/Mine.zip\"]"], high[..2]);
        // Equal line counts show that High rewrites existing lines rather than adding or dropping
        // any.
        Assert.Equal(potato.Length, high.Length);
    }

    [Fact]
    public void HardwareRecommendsAPresetByMemoryCoresAndCard()
    {
        GraphicsPreset For(long ramMb, int cores, params string[] gpus) => new HardwareInfo(ramMb, cores, gpus).Recommended;

        // 6000 MB caps the result at Potato despite a strong card, and 2 cores do the same on 16
        // GB.
        Assert.Equal(GraphicsPreset.Potato, For(6000, 8, "NVIDIA GeForce RTX 4070"));
        Assert.Equal(GraphicsPreset.Potato, For(16000, 2, "Intel UHD Graphics"));
        // Integrated Intel graphics alone give Low, and a GTX 970 gives Medium.
        Assert.Equal(GraphicsPreset.Low, For(16000, 8, "Intel UHD Graphics"));
        Assert.Equal(GraphicsPreset.Medium, For(32000, 8, "NVIDIA GeForce GTX 970"));
        // With two cards, the discrete RTX 4070 decides, even though it is listed second.
        Assert.Equal(GraphicsPreset.High, For(32000, 8, "Intel UHD Graphics", "NVIDIA GeForce RTX 4070"));
        var laptop = new HardwareInfo(16300, 8, ["Intel UHD Graphics", "NVIDIA GeForce RTX 4070"]);
        // 16300 MB recommends 6 GB for the game, and MainGpu picks the discrete card.
        Assert.Equal((6, "NVIDIA GeForce RTX 4070"), (laptop.RecommendedRamGb, laptop.MainGpu));
    }
}
