using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BeldeMex.Services;

/// <summary>
/// Применяет список правил "клавиша было → стало" к options.txt.
///
/// Намеренно построчно, без полного разбора options.txt: остальная чужая
/// настройка игрока не пересериализуется и остаётся байт-в-байт как была.
/// </summary>
public static class Keybinds
{
    private sealed record Rule(string Key, string From, string To);

    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    private static string RulesFile =>
        Path.Combine(Paths.GameDir, "config", "beldemex", "keybinds.json");

    private static string OptionsFile => Path.Combine(Paths.GameDir, "options.txt");

    /// <summary>Уже применённые правила — чтобы не возвращать игроку клавишу,
    /// которую он вернул обратно в настройках осознанно.</summary>
    private static string AppliedFile =>
        Path.Combine(Paths.StateDir, "keybinds-applied.txt");

    public static void Apply()
    {
        if (!File.Exists(RulesFile) || !File.Exists(OptionsFile)) return;

        List<Rule>? rules;
        try
        {
            rules = JsonSerializer.Deserialize<List<Rule>>(
                File.ReadAllText(RulesFile), Json) ?? [];
        }
        catch (JsonException ex)
        {
            Log.Error("keybinds.json", ex);
            return;
        }

        var applied = File.Exists(AppliedFile)
            ? File.ReadAllLines(AppliedFile).ToHashSet()
            : new HashSet<string>();
        // Только ещё не применённые правила — однажды перенесённую клавишу дальше меняет только игрок.
        var pending = rules.Where(r => !applied.Contains(Id(r))).ToList();
        // Nothing pending means no read of options.txt and no rewrite of the applied list.
        if (pending.Count == 0) return;

        var lines = File.ReadAllLines(OptionsFile, Encoding.UTF8);
        var moved = 0;

        foreach (var rule in pending)
        {
            var prefix = $"key_{rule.Key}:";
            for (var i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith(prefix, StringComparison.Ordinal)) continue;
                // Only a binding that still holds the expected old value is moved; a player's own
                // different choice stops the search and stays as it is.
                if (lines[i][prefix.Length..] != rule.From) break;
                lines[i] = prefix + rule.To;
                moved++;
                break;
            }
            // Запись была — правило сработало или no-op; в обоих случаях финально.
            if (lines.Any(l => l.StartsWith(prefix, StringComparison.Ordinal)))
                applied.Add(Id(rule));
        }

        // The file is rewritten only when a line changed, so a run that moves nothing leaves
        // options.txt untouched.
        if (moved > 0)
        {
            // Writing to a temporary file and then moving it over the original means a failed
            // write never leaves a half-written options.txt.
            var tmp = OptionsFile + ".tmp";
            File.WriteAllLines(tmp, lines,
                new UTF8Encoding(false)); // без BOM
            File.Move(tmp, OptionsFile, true);
        }

        Directory.CreateDirectory(Paths.StateDir);
        File.WriteAllLines(AppliedFile, applied);
        Log.Write($"Keybinds: {moved} moved, {pending.Count} rules checked");
    }

    /// <summary>
    /// The identity covers key, old and new value, so a changed rule for the same key counts as new
    /// and is applied once more.
    /// </summary>
    private static string Id(Rule r) => $"{r.Key}|{r.From}|{r.To}";

    // -- ресурс-паки ---------------------------------------------------------

    private sealed record PackRule(string Pack, string? Before);

    private static string PackRulesFile =>
        Path.Combine(Paths.GameDir, "config", "beldemex", "resourcepacks.json");

    private static string PacksAppliedFile =>
        Path.Combine(Paths.StateDir, "resourcepacks-applied.txt");

    /// <summary>
    /// Включает паки из списка — ТОЛЬКО при первой встрече, не на каждый запуск:
    /// игрок, выключивший паки сам, больше не должен видеть, как они включаются обратно.
    /// </summary>
    public static void EnablePacks()
    {
        if (!File.Exists(PackRulesFile) || !File.Exists(OptionsFile)) return;

        List<PackRule>? rules;
        try
        {
            rules = JsonSerializer.Deserialize<List<PackRule>>(
                File.ReadAllText(PackRulesFile), Json) ?? [];
        }
        catch (JsonException ex)
        {
            Log.Error("resourcepacks.json", ex);
            return;
        }

        var applied = File.Exists(PacksAppliedFile)
            ? File.ReadAllLines(PacksAppliedFile).ToHashSet()
            : new HashSet<string>();

        // Ставим только то, что реально лежит у клиента.
        var pending = rules.Where(r => !applied.Contains(r.Pack)
            && File.Exists(Path.Combine(Paths.GameDir, "resourcepacks",
                r.Pack.StartsWith("file/") ? r.Pack[5..] : r.Pack))).ToList();
        if (pending.Count == 0) return;

        var lines = File.ReadAllLines(OptionsFile, Encoding.UTF8);
        var i = Array.FindIndex(lines, l => l.StartsWith("resourcePacks:", StringComparison.Ordinal));
        // No resourcePacks line means the pending packs are not recorded, so they are tried again
        // next time.
        if (i < 0) return; // игру ещё не запускали — применится на следующем старте

        List<string> order;
        try
        {
            order = JsonSerializer.Deserialize<List<string>>(
                lines[i]["resourcePacks:".Length..]) ?? [];
        }
        catch (JsonException) { return; }

        foreach (var rule in pending)
        {
            // A pack already in the list is still recorded as applied, so later launches never add
            // it again after the player removes it.
            if (!order.Contains(rule.Pack))
            {
                // A missing or unknown Before pack puts the new pack at the end; for example,
                // order [a, b] with Before b gives [a, new, b].
                var at = rule.Before is null ? -1 : order.IndexOf(rule.Before);
                order.Insert(at < 0 ? order.Count : at, rule.Pack);
            }
            applied.Add(rule.Pack);
        }

        lines[i] = "resourcePacks:" + JsonSerializer.Serialize(order,
            new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        var tmp = OptionsFile + ".tmp";
        File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
        File.Move(tmp, OptionsFile, true);

        Directory.CreateDirectory(Paths.StateDir);
        File.WriteAllLines(PacksAppliedFile, applied);
        Log.Write("Resource packs enabled: " + string.Join(", ", pending.Select(p => p.Pack)));
    }
}
