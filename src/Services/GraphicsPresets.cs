/*
 * Rewrites the graphics settings of an installed game folder to match one of four presets and
 * recommends a preset from the detected hardware. Apply picks one value per preset for each
 * setting and hands each config file to a format-specific editor. A missing file is skipped. Only
 * options.txt and iris.properties get keys the file lacks. While rewriting the resourcePacks line,
 * the packs that count as heavy for the chosen preset are removed and saved to a state file, so a
 * later, lighter preset can put them back in their old order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BeldeMex.Services;

/* запись уровня графики: options.txt, sodium-options.json, sodium-extra-options.json,
   DistantHorizons.toml, physics_client_config.json, particlerain, fallingleaves, entity_texture_features. */

public static class GraphicsPresets
{
    /// <summary>
    /// This is the widest heavy list. It is used when restoring, to tell packs that an earlier
    /// preset may have dropped from packs the user removed.
    /// </summary>
    private static string[] AllHeavyPacks => HeavyPacks(GraphicsPreset.Potato);

    /* паки, которые смена пресета графики выкинула из ресурспаков */
    private static string DroppedPacksFile => Path.Combine(Paths.StateDir, "dropped-packs.json");

    public static string Title(GraphicsPreset p) => p switch
    {
        GraphicsPreset.Potato => "Potato",
        GraphicsPreset.Low => "Низкая",
        GraphicsPreset.Medium => "Средняя",
        _ => "Высокая",
    };

    public static string Describe(GraphicsPreset p) => p switch
    {
        GraphicsPreset.Potato => "Всё по минимуму: без шейдеров, физики и украшающих ресурспаков, дальность 5, дальние горизонты 32 чанка. Для самых слабых ПК.",
        GraphicsPreset.Low => "Без шейдеров, дальность 8, лёгкая физика, без тяжёлых ресурспаков, дальние горизонты 64 чанка. Для ноутбуков и встроенной графики.",
        GraphicsPreset.Medium => "Без шейдеров, дальность 10, полная физика и дальние горизонты до 128 чанков.",
        _ => "Шейдеры BSL, дальность 12, полная физика и дальние горизонты до 256 чанков.",
    };

    /// <summary>
    /// Joins the fixed pack names with ResourcePacks.Disabled for the preset and removes
    /// case-insensitive duplicates. Each entry is matched as a substring by IsHeavy, not as a whole
    /// pack name.
    /// </summary>
    private static string[] HeavyPacks(GraphicsPreset p) => (p switch
    {
        GraphicsPreset.Potato => new[] { "FreshAnimations", "FA_All_Extensions", "Dramatic Skys", "Better Leaves", "Better Clouds", "Better Grass", "Emissive Trims" },
        GraphicsPreset.Low => new[] { "FreshAnimations", "FA_All_Extensions", "Dramatic Skys", "Better Leaves" },
        _ => Array.Empty<string>(),
    }).Concat(ResourcePacks.Disabled(p))
      .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Each editor returns at once when its file does not exist, so the order of the blocks below
    /// only matters for the files that are present.
    /// </summary>
    public static void Apply(string gameDir, GraphicsPreset p)
    {
        string cfg = Path.Combine(gameDir, "config");

        // Values are written verbatim after the colon, so an entry must already be in the file's
        // own text form, including any quotes.
        EditOptions(Path.Combine(gameDir, "options.txt"), new()
        {
            ["renderDistance"] = E("5", "8", "10", "12"),
            ["simulationDistance"] = E("5", "6", "8", "10"),
            ["graphicsMode"] = E("0", "0", "1", "1"),
            ["ao"] = E("false", "false", "true", "true"),
            ["entityShadows"] = E("false", "false", "true", "true"),
            ["biomeBlendRadius"] = E("0", "0", "1", "2"),
            ["mipmapLevels"] = E("0", "2", "4", "4"),
            ["particles"] = E("2", "1", "0", "0"),
            ["entityDistanceScaling"] = E("0.5", "0.75", "1.0", "1.0"),
            ["menuBackgroundBlurriness"] = E("0", "2", "5", "5"),
            ["renderClouds"] = "\"false\"",
        }, heavy: HeavyPacks(p));

        EditProperties(Path.Combine(cfg, "iris.properties"), new()
        {
            ["enableShaders"] = E("false", "false", "false", "true"),
        });
        // This runs only for High, after enableShaders has been set to true above.
        if (p == GraphicsPreset.High) Shaders.EnsureSelected(gameDir);

        EditJson(Path.Combine(cfg, "sodium-options.json"), new()
        {
            ["quality.weather_quality"] = E("FAST", "FAST", "DEFAULT", "DEFAULT"),
            ["quality.leaves_quality"] = E("FAST", "FAST", "DEFAULT", "DEFAULT"),
            ["quality.enable_vignette"] = E(false, true, true, true),
            ["performance.use_entity_culling"] = true,
            ["performance.use_fog_occlusion"] = true,
            ["performance.use_block_face_culling"] = true,
            ["performance.animate_only_visible_textures"] = true,
        });
        EditJson(Path.Combine(cfg, "sodium-extra-options.json"), new()
        {
            ["animation_settings.animation"] = E(false, true, true, true),
            ["particle_settings.rain_splash"] = E(false, false, true, true),
            ["particle_settings.block_breaking"] = E(false, true, true, true),
            ["detail_settings.stars"] = E(false, true, true, true),
            ["render_settings.enchanting_table_book"] = E(false, true, true, true),
            ["render_settings.beacon_beam"] = true,
            ["render_settings.limit_beacon_beam_height"] = E(true, true, false, false),
        });

        // Keys are (section, key) pairs matched against the bracketed table headers. Values are
        // raw TOML text, so string values carry their own quotes.
        EditToml(Path.Combine(cfg, "DistantHorizons.toml"), new()
        {
            [("common.multiThreading", "numberOfThreads")] = E("1", "1", "2", "3"),
            [("common.multiThreading", "threadRunTimeRatio")] = E("\"0.25\"", "\"0.5\"", "\"0.75\"", "\"1.0\""),
            [("client.advanced.graphics", "enableSsao")] = E("false", "false", "true", "true"),
            [("client.advanced.graphics", "enableAntiAliasing")] = E("false", "false", "true", "true"),
            [("client.advanced.graphics.texture", "enableTexturedLods")] = E("false", "false", "true", "true"),
            [("client.advanced.graphics.noiseTexture", "enableNoiseTexture")] = E("false", "false", "true", "true"),
            [("client.advanced.graphics.genericRendering", "enableCloudRendering")] = E("false", "false", "true", "true"),
            [("client.advanced.graphics.genericRendering", "enableMultiLayerClouds")] = E("false", "false", "false", "true"),
            [("client.advanced.graphics.quality", "lodChunkRenderDistanceRadius")] = E("32", "64", "128", "256"),
            [("client.advanced.graphics.quality", "maxHorizontalResolution")] = E("\"CHUNK\"", "\"FOUR_BLOCKS\"", "\"BLOCK\"", "\"BLOCK\""),
            [("client.advanced.graphics.quality", "horizontalQuality")] = E("\"LOWEST\"", "\"LOW\"", "\"MEDIUM\"", "\"MEDIUM\""),
            [("client.advanced.graphics.quality", "verticalQuality")] = E("\"HEIGHT_MAP\"", "\"LOW\"", "\"MEDIUM\"", "\"MEDIUM\""),
            [("client.advanced.graphics.quality", "transparency")] = E("\"DISABLED\"", "\"FAKE\"", "\"COMPLETE\"", "\"COMPLETE\""),
            [("client.advanced.graphics.quality", "lodBiomeBlending")] = E("0", "1", "2", "3"),
            [("client.advanced.graphics.quality", "vanillaFadeMode")] = E("\"NONE\"", "\"SINGLE_PASS\"", "\"SINGLE_PASS\"", "\"DOUBLE_PASS\""),
        });

        // This is true for every preset except Potato, which is why minecraftBlockBreakParticles
        // takes the negated value.
        bool highQuality = p != GraphicsPreset.Potato;
        EditJson(Path.Combine(cfg, "physicsmod", "physics_client_config.json"), new()
        {
            ["maxPhysicsObjects"] = E(200, 1500, 3000, 5000),
            ["blockPhysicsRange"] = E(8.0, 24.0, 40.0, 64.0),
            ["cpuThreads"] = E(1, 1, 2, 2),
            ["minecraftBlockBreakParticles"] = !highQuality,
            ["itemPhysics"] = highQuality,
            ["itemBreakPhysics"] = highQuality,
            ["capePhysics"] = highQuality,
            ["leashPhysics"] = highQuality,
            ["fishingRodPhysics"] = highQuality,
            ["bannerPhysics"] = highQuality,
            ["windPhysics"] = highQuality,
            ["sprintingPhysicsParticles"] = E(false, false, true, true),
            ["eatingPhysicsParticles"] = E(false, false, true, true),
            ["serverBlockPhysicsParticles"] = E(false, false, true, true),
            ["liquidPhysics"] = false,
            ["liquidThreads"] = 1,
            ["smokePhysics"] = E(false, false, true, true),
            ["smokeParticleLimit"] = E(0, 500, 1200, 2000),
            ["smokePhysicsRange"] = E(8.0, 24.0, 40.0, 56.0),
            ["particleLifetimeSmoke"] = E(5.0, 10.0, 20.0, 30.0),
            ["snowPhysics"] = E(false, false, true, true),
            ["snowTracks"] = E(false, false, true, true),
            ["snowTrackDistance"] = E(8.0, 16.0, 24.0, 40.0),
            ["snowTrackEntities"] = E(0, 2, 4, 6),
            ["vinePhysics"] = E(false, false, true, true),
            ["crackPhysicsParticles"] = E(false, false, true, true),
            ["oceanPhysics"] = E(false, false, true, true),
            ["oceanParticles"] = E(false, false, true, true),
            ["oceanPuddles"] = E(false, false, true, true),
            ["oceanBlockRange"] = E(8, 16, 24, 32),
            ["puddleResolutionQuality"] = E(256, 512, 1024, 1024),
            ["mobRagdollLimit"] = E(0, 4, 8, 12),
            ["clothEntityRange"] = E(8.0, 16.0, 32.0, 40.0),
            ["bannerPhysicsRange"] = E(8.0, 16.0, 32.0, 40.0),
            ["weatherParticles"] = false,
            ["showUpdateNotifications"] = false,
        });

        EditJson(Path.Combine(cfg, "particlerain", "config.json"), new()
        {
            ["perf.maxParticleAmount"] = E(150, 500, 1000, 1500),
            ["perf.particleDensity"] = E(15, 35, 60, 75),
            ["perf.particleDistance"] = E(8, 12, 16, 16),
        });

        EditToml(Path.Combine(cfg, "fallingleaves-client.toml"), new()
        {
            [("leaf_settings", "leafSpawnRate")] = E("1", "4", "7", "10"),
            [("leaf_settings", "coniferLeafSpawnRate")] = E("1", "1", "2", "2"),
            [("wind", "disableWind")] = E("true", "false", "false", "false"),
            [("snow", "disableSnow")] = E("true", "false", "false", "false"),
        });

        EditJson(Path.Combine(cfg, "entity_texture_features.json"), new()
        {
            ["enableEmissiveTextures"] = highQuality,
            ["enableEmissiveBlockEntities"] = highQuality,
            ["enableBlinking"] = highQuality,
            ["skinFeaturesEnabled"] = highQuality,
        });

        // Returns the argument for the current preset, and any value other than Potato, Low or
        // Medium falls to the high one. For example, with Low, E("5", "8", "10", "12") gives "8".
        T E<T>(T potato, T low, T mid, T high) => p switch
        {
            GraphicsPreset.Potato => potato,
            GraphicsPreset.Low => low,
            GraphicsPreset.Medium => mid,
            _ => high,
        };
    }

    private static readonly System.Text.Json.JsonSerializerOptions PackJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Each match is removed from values, so whatever is left after the loop is exactly the set of
    /// keys the file lacked. The method consumes the dictionary it is given.
    /// </summary>
    private static void EditOptions(string file, Dictionary<string, string> values, string[] heavy)
    {
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file, System.Text.Encoding.UTF8).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            // Splitting at the first colon keeps values that contain colons intact, such as the
            // resourcePacks JSON array. A line with no colon or a leading colon is left alone.
            int colon = lines[i].IndexOf(':');
            if (colon <= 0) continue;
            string key = lines[i][..colon];
            // A null from UpdatePacks means the list is unparsable or unchanged, and the line is
            // then kept as it was.
            if (values.Remove(key, out var v)) lines[i] = key + ":" + v;
            else if (key == "resourcePacks" && UpdatePacks(lines[i][(colon + 1)..], heavy) is { } packs)
                lines[i] = "resourcePacks:" + packs;
        }
        // Missing keys are appended at the end in dictionary order.
        lines.AddRange(values.Select(kv => kv.Key + ":" + kv.Value));
        File.WriteAllLines(file, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Matching is a case-insensitive substring test, so "file/Better Leaves v2.zip" counts as
    /// heavy because it contains "Better Leaves".
    /// </summary>
    private static bool IsHeavy(string pack, string[] heavy) => heavy.Any(h => pack.Contains(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the new resourcePacks JSON, or null to leave the line untouched. A stored pre-drop
    /// list is merged with the current packs first, and the merged list is then filtered by the new
    /// preset's heavy names.
    /// </summary>
    private static string? UpdatePacks(string json, string[] heavy)
    {
        List<string> packs;
        try { packs = JsonSerializer.Deserialize<List<string>>(json) ?? new(); }
        catch (JsonException) { return null; }

        List<string> full = packs;
        // The saved list is consumed even when it cannot be parsed. This prevents an old list from
        // being applied twice.
        if (File.Exists(DroppedPacksFile))
        {
            List<string>? before;
            try { before = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(DroppedPacksFile)); }
            catch (JsonException) { before = null; }
            File.Delete(DroppedPacksFile);
            if (before is not null)
            {
                // This keeps the saved order, but only for packs that are still enabled or that
                // some preset could have dropped. A non-heavy pack the user removed since then
                // therefore stays removed.
                full = before.Where(pk => packs.Contains(pk) || IsHeavy(pk, AllHeavyPacks)).ToList();
                // Packs the user enabled since the drop are added after the restored ones.
                full.AddRange(packs.Where(pk => !full.Contains(pk)));
            }
        }

        // Example: saved ["A", "Better Leaves x", "B"], current ["A", "B"]. If the new heavy list
        // matches nothing, kept is the full three-pack list, and it differs from the current list,
        // so it is written.
        var kept = full.Where(pk => !IsHeavy(pk, heavy)).ToList();
        // The full list is saved only when something was actually filtered out. Because the old
        // file was deleted above, nothing stale is left when nothing is dropped.
        if (kept.Count != full.Count)
        {
            Directory.CreateDirectory(Paths.StateDir);
            File.WriteAllText(DroppedPacksFile, JsonSerializer.Serialize(full, PackJson));
        }
        // The comparison is order-sensitive, so a restore that only reorders the packs is still
        // written.
        return kept.SequenceEqual(packs) ? null : JsonSerializer.Serialize(kept, PackJson);
    }

    /// <summary>
    /// The key is trimmed for matching, but the original text before '=' is kept, including any
    /// spacing. Keys the file lacks are appended as key=value.
    /// </summary>
    private static void EditProperties(string file, Dictionary<string, string> values)
    {
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            int eq = lines[i].IndexOf('=');
            if (eq > 0 && values.Remove(lines[i][..eq].Trim(), out var v)) lines[i] = lines[i][..eq] + "=" + v;
        }
        lines.AddRange(values.Select(kv => kv.Key + "=" + kv.Value));
        File.WriteAllLines(file, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Lines are matched under the most recent [section] header, and the top level is the empty
    /// section. Keys absent from the file are never added.
    /// </summary>
    private static void EditToml(string file, Dictionary<(string Section, string Key), string> values)
    {
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file);
        string section = "";
        for (int i = 0; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            // Trim('[', ']') also strips doubled brackets, so [[name]] is tracked under the same
            // section name as [name].
            if (t.StartsWith('[') && t.EndsWith(']')) { section = t.Trim('[', ']').Trim(); continue; }
            int eq = t.IndexOf('=');
            // Commented-out lines are skipped even when they hold a matching key.
            if (eq > 0 && !t.StartsWith('#') && values.TryGetValue((section, t[..eq].Trim()), out var v))
            {
                // The original indentation is kept, but the line is normalised to "key = value".
                // Any trailing comment after the value is lost.
                string indent = lines[i][..(lines[i].Length - lines[i].TrimStart().Length)];
                lines[i] = indent + t[..eq].Trim() + " = " + v;
            }
        }
        File.WriteAllLines(file, lines, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Dotted paths walk nested objects, so "quality.leaves_quality" sets leaves_quality inside the
    /// quality object. An entry is skipped when any step is missing or is not an object, or when
    /// the final key is absent. No new keys are created.
    /// </summary>
    private static void EditJson(string file, Dictionary<string, object> values)
    {
        if (!File.Exists(file)) return;
        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(file)); }
        catch (JsonException) { return; }
        if (root is not JsonObject obj) return;
        foreach (var (path, val) in values)
        {
            var parts = path.Split('.');
            JsonObject? cur = obj;
            foreach (var k in parts[..^1]) cur = cur?[k] as JsonObject;
            if (cur is null || !cur.ContainsKey(parts[^1])) continue;
            // Only bool, int and double become JSON primitives. Any other value is stored as a
            // JSON string, such as "FAST".
            cur[parts[^1]] = val switch
            {
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                double d => JsonValue.Create(d),
                _ => JsonValue.Create(val.ToString()),
            };
        }
        // The whole document is re-serialised indented, so the original formatting and key spacing
        // are not kept.
        File.WriteAllText(file, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
    }
}

public sealed record HardwareInfo(long RamMb, int Cores, string[] Gpus)
{
    /// <summary>
    /// Matches names of discrete graphics cards from the NVIDIA, AMD and Intel Arc lines. A plain
    /// "Radeon" name without one of the listed suffixes does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Discrete = new(@"GeForce|RTX|GTX|Quadro|Radeon\s*(RX|Pro|R9|R7|VII)|Arc\s*[AB]\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>
    /// Only names that also match Discrete are tested against this pattern, to tell older discrete
    /// cards from newer ones.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OldDiscrete = new(@"GTX\s*(7|9|10)\d\d|GT\s*\d{3,4}|Radeon\s*(R7|R9)|RX\s*(4|5)\d\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public bool HasDiscreteGpu => Gpus.Any(g => Discrete.IsMatch(g));
    /// <summary>
    /// Prefers the first discrete card, then the first reported adapter, and falls back to a fixed
    /// message when no adapter is known.
    /// </summary>
    public string MainGpu => Gpus.FirstOrDefault(g => Discrete.IsMatch(g)) ?? Gpus.FirstOrDefault() ?? "видеокарта не определена";

    public GraphicsPreset Recommended
    {
        get
        {
            // Because && binds tighter than ||, this reads RAM < 7000 MB or (fewer than 4 cores
            // and no discrete card).
            if (RamMb < 7000 || Cores < 4 && !HasDiscreteGpu) return GraphicsPreset.Potato;
            if (RamMb < 12000 || Cores < 4 || !HasDiscreteGpu) return GraphicsPreset.Low;
            // The All test sees at least one discrete card here, since the line above returned for
            // none. Example: 16000 MB, 8 cores and "GeForce GTX 1060" reach this line, and the RAM
            // limit gives Medium.
            if (RamMb < 20000 || Cores < 6 || Gpus.Where(g => Discrete.IsMatch(g)).All(g => OldDiscrete.IsMatch(g))) return GraphicsPreset.Medium;
            return GraphicsPreset.High;
        }
    }

    /// <summary>
    /// Example: 16384 MB is at least 9000 but below 17000, which gives 6.
    /// </summary>
    public int RecommendedRamGb => RamMb switch
    {
        >= 17000 => 8,
        >= 9000 => 6,
        _ => 4,
    };

    public static HardwareInfo Detect()
    {
        // Dividing bytes by 1048576 gives MiB, as the memory the garbage collector reports as
        // available to the process.
        long ram = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576;
        string[] gpus = [];
        try
        {
            // If the WMI query fails, gpus stays empty, so HasDiscreteGpu is false and Recommended
            // is at most Low.
            using var s = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            gpus = s.Get().Cast<System.Management.ManagementBaseObject>().Select(o => o["Name"]?.ToString() ?? "").Where(n => n.Length > 0).ToArray();
        }
        catch (System.Management.ManagementException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        // ProcessorCount counts logical processors, so hyper-threaded cores each count toward the
        // Cores thresholds.
        return new(ram, Environment.ProcessorCount, gpus);
    }
}
