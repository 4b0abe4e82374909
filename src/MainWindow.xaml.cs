/*
 * Builds the launcher's services from one config, one settings object and one shared HttpClient.
 * On Loaded it runs hardware detection, the session check, the update check, the server poll and
 * the changelog fetch side by side, and each one catches its own failure. Play follows a fixed
 * path: a fresh session, the finished hardware task, a pack fetch and sync, file fixes off the UI
 * thread, then process start and wait. The closing token is cancelled on Closed and passed to the
 * network calls, and each user choice is persisted through settings.Save.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BeldeMex.Services;

namespace BeldeMex;

/// <summary>
/// Главное окно: вход, настройки, «Играть», сервер, журнал изменений, обновление лаунчера, починка и сброс.
/// Создаёт сервисы и связывает их; вся работа — в Services.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherConfig config = LauncherConfig.Load();
    private readonly UserSettings settings = UserSettings.Load();
    // One HttpClient for the window's life; the services never dispose it.
    private readonly HttpClient http = new();
    /// <summary>
    /// These take the shared client, and a field initializer can't refer to another instance field,
    /// so they are assigned in the constructor.
    /// </summary>
    private readonly ElyAuth auth;
    private readonly Skins skins;
    private readonly PackSync sync;
    private readonly GameRunner runner = new();
    private readonly DispatcherTimer serverTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Cancelled on Closed; network calls, pack sync and game preparation get its token, so they
    /// stop when the window goes.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Starts completed, so awaiting it before Loaded returns at once. OnLoaded replaces it with
    /// the detection task, and OnPlay awaits it so settings.RamMb has been set from the slider.
    /// Logged wraps it, so awaiting it never throws.
    /// </summary>
    private Task hardware = Task.CompletedTask;
    private LauncherUpdate? update;

    public MainWindow()
    {
        InitializeComponent();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("VibeMinecraft-Launcher/1.12.1");
        auth = new ElyAuth(http);
        skins = new Skins(http);
        sync = new PackSync(http);

        // Items are added in Enum.GetValues order, which is sorted by value. The casts between
        // SelectedIndex and GraphicsPreset here, in OnGraphicsChanged and in OnPlay hold only
        // while the values run 0, 1, 2… with no gaps.
        foreach (GraphicsPreset preset in Enum.GetValues<GraphicsPreset>())
            GraphicsBox.Items.Add(GraphicsPresets.Title(preset));
        GraphicsBox.SelectedIndex = (int)(Enum.TryParse(settings.Graphics, out GraphicsPreset saved) ? saved : GraphicsPreset.High);
        GraphicsDescription.Text = GraphicsPresets.Describe((GraphicsPreset)GraphicsBox.SelectedIndex);
        GraphicsBox.SelectionChanged += OnGraphicsChanged;

        foreach (UIElement panel in Panels) Motion.PrepareEnter(panel);
        // RefreshServerAsync catches its own exceptions, so nothing escapes this async lambda.
        serverTimer.Tick += async (_, _) => await RefreshServerAsync();
        Loaded += OnLoaded;
        Closed += (_, _) => { serverTimer.Stop(); closing.Cancel(); };
    }

    private UIElement[] Panels => [AccountPanel, SettingsPanel, PlayPanel, ServerPanel, ChangelogPanel, RepairPanel];

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        foreach (UIElement panel in Panels) Motion.Enter(panel);
        Motion.Breathe(PlayButton, true);
        ShowAccount();
        ShowChangelog(Changelog.ReadCache());
        serverTimer.Start();
        hardware = Logged("hardware", LoadHardwareAsync);
        // Logged, RefreshServerAsync and FetchChangelogAsync each handle their own failures, so
        // one failed check leaves the others running.
        await Task.WhenAll(hardware, Logged("session check", SessionAsync), Logged("update check", CheckUpdateAsync),
            RefreshServerAsync(), FetchChangelogAsync());
    }

    /// <summary>Runs a background step of the window; a failure is only logged.</summary>
    private static async Task Logged(string step, Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { Log.Error(step, ex); }
    }

    /// <summary>Sets a status line; a changed line pops.</summary>
    private static void SetText(TextBlock line, string text)
    {
        // Equal text returns early, so a 30-second server poll with unchanged counts doesn't
        // replay the pop animation.
        if (line.Text == text) return;
        line.Text = text;
        Motion.Pop(line);
    }

    // -- аккаунт -------------------------------------------------------------

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        try
        {
            // Only the login is trimmed. The code goes raw, and PlayTests shows ElyAuth accepting
            // " 123456 ".
            Store(await auth.LoginAsync(LoginBox.Text.Trim(), PasswordInput.Password, CodeBox.Text, settings.ClientToken));
            PasswordInput.Clear();
            CodeBox.Clear();
            CodeRow.Visibility = Visibility.Collapsed;
            SetText(AccountStatus, "");
        }
        catch (ElyAuthException ex)
        {
            // An ElyAuthException is a refusal. When it asks for the two-factor code, the code row
            // appears and stays until a successful sign-in collapses it.
            if (ex.NeedsTotp) CodeRow.Visibility = Visibility.Visible;
            SetText(AccountStatus, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("login", ex);
            SetText(AccountStatus, "Ely.by недоступен: " + ex.Message);
        }
        finally { SignInButton.IsEnabled = true; }
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        settings.SignOut();
        ShowAccount();
    }

    private void Store(ElySession session)
    {
        settings.Username = session.Username;
        settings.Uuid = session.Uuid;
        settings.AccessToken = session.AccessToken;
        settings.ClientToken = session.ClientToken;
        settings.Save();
        ShowAccount();
    }

    /// <summary>The login form or the signed-in player with their skin.</summary>
    private async void ShowAccount()
    {
        // Signed-in means a protected token is present. A username without a token still gets the
        // login form.
        string? name = settings.ProtectedToken is null ? null : settings.Username;
        LoginForm.Visibility = name is null ? Visibility.Visible : Visibility.Collapsed;
        AccountView.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        PlayerName.Text = name;
        SkinView.Reset();
        // The name is checked again after the await. If the player signed out or switched accounts
        // during the download, the late skin is dropped.
        if (name is not null && await skins.GetAsync(name) is { } skin && settings.Username == name)
            SkinView.SetSkin(skin.Bitmap, skin.Slim);
    }

    /// <summary>
    /// The stored session checked with Ely.by: a stale token is refreshed, a refused one signs out (null). While
    /// Ely.by is unavailable the session stays as it is.
    /// </summary>
    private async Task<ElySession?> SessionAsync()
    {
        if (settings.AccessToken is not { } token || settings.Username is not { } name || settings.Uuid is not { } uuid)
            return null;
        var stored = new ElySession(token, settings.ClientToken, uuid, name);
        try
        {
            if (await auth.ValidateAsync(token, closing.Token)) return stored;
            // A refusal gives null. That signs out, and the null goes back to the caller.
            ElySession? fresh = await auth.RefreshAsync(token, settings.ClientToken, closing.Token);
            if (fresh is not null) Store(fresh);
            else
            {
                settings.SignOut();
                ShowAccount();
                SetText(AccountStatus, "Сессия истекла, войдите снова");
            }
            return fresh;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException keeps the stored session. Cancellation and other errors
            // propagate to Logged on load or to OnPlay's catch.
            Log.Error("session check", ex);
            return stored;
        }
    }

    // -- настройки -----------------------------------------------------------

    private async Task LoadHardwareAsync()
    {
        HardwareInfo hw = await Task.Run(HardwareInfo.Detect);
        // Whole gigabytes by integer division, floored at 2 because Math.Clamp throws when its
        // minimum exceeds its maximum. For example, 1500 MB gives 0, which is raised to 2, and
        // 16300 MB gives 15.
        int maxGb = (int)Math.Max(2, hw.RamMb / 1024);
        RamSlider.Maximum = maxGb;
        // A saved amount wins over the recommendation, and both are clamped: 32768 MB saved on a
        // 16300 MB machine shows 15.
        RamSlider.Value = Math.Clamp(settings.RamMb > 0 ? settings.RamMb / 1024 : hw.RecommendedRamGb, 2, maxGb);
        ShowRam();
        RamSlider.ValueChanged += (_, _) => { ShowRam(); settings.Save(); };
        Recommendation.Text = $"Рекомендуется: {GraphicsPresets.Title(hw.Recommended)} · {hw.MainGpu}";
    }

    private void ShowRam()
    {
        // Cut to whole gigabytes: a slider value of 6.7 becomes 6, stored as 6144 MB.
        settings.RamMb = (int)RamSlider.Value * 1024;
        RamLabel.Text = $"Память: {(int)RamSlider.Value} ГБ";
    }

    private void OnGraphicsChanged(object sender, SelectionChangedEventArgs e)
    {
        var preset = (GraphicsPreset)GraphicsBox.SelectedIndex;
        settings.Graphics = preset.ToString();
        settings.Save();
        SetText(GraphicsDescription, GraphicsPresets.Describe(preset));
    }

    // -- играть --------------------------------------------------------------

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        if (GameRunner.IsGameRunning())
        {
            SetText(PlayStatus, "Игра уже запущена");
            return;
        }
        PlayButton.IsEnabled = false;
        Motion.Breathe(PlayButton, false);
        try
        {
            // Re-checked on each Play, so a stale token is refreshed before launch. On null,
            // finally re-enables the button.
            if (await SessionAsync() is not { } session)
            {
                SetText(PlayStatus, "Сначала войдите в аккаунт Ely.by");
                return;
            }
            await hardware;
            // Created on the UI thread, so reports from both sync and runner arrive there and can
            // set the controls.
            var progress = new Progress<Progress>(p => { PlayStatus.Text = p.Text; PlayProgress.Value = p.Fraction; });
            MrIndex pack = await sync.SyncAsync(await sync.FetchAsync(config, closing.Token), progress, closing.Token);
            PlayNote.Text = sync.UsedOfflinePack ? "Нет связи с сервером сборки: установлена сохранённая копия" : "";

            var preset = (GraphicsPreset)GraphicsBox.SelectedIndex;
            // Game files get the preset only when the player picked another one or the pack
            // version changed. High on pack 3, then High on pack 3 again, leaves the player's
            // tweaks alone; pack 4 reapplies High.
            bool applyPreset = settings.Graphics != settings.AppliedPreset || pack.VersionId != settings.AppliedPackVersion;
            await Task.Run(() =>
            {
                Shaders.MigrateRenames(Paths.GameDir);
                Keybinds.Apply();
                Keybinds.EnablePacks();
                ResourcePacks.Apply();
                if (applyPreset) GraphicsPresets.Apply(Paths.GameDir, preset);
            });
            // Recorded only after the file steps finished without throwing, so a failure there
            // makes the next Play try again.
            if (applyPreset)
            {
                settings.AppliedPreset = settings.Graphics;
                settings.AppliedPackVersion = pack.VersionId;
                settings.Save();
            }

            using Process game = await runner.PrepareAsync(pack, session, settings.RamMb, config, progress, closing.Token);
            game.Start();
            SetText(PlayStatus, "Игра запущена");
            WindowState = WindowState.Minimized;
            await game.WaitForExitAsync();
            WindowState = WindowState.Normal;
            Activate();
            SetText(PlayStatus, "Игра закрыта");
        }
        catch (Exception ex)
        {
            Log.Error("play", ex);
            SetText(PlayStatus, "Не удалось запустить игру: " + ex.Message);
        }
        finally
        {
            PlayButton.IsEnabled = true;
            Motion.Breathe(PlayButton, true);
        }
    }

    // -- сервер --------------------------------------------------------------

    private async Task RefreshServerAsync()
    {
        try
        {
            var (host, port) = config.ParseServer();
            ServerInfo info = await ServerStatus.QueryAsync(host, port, closing.Token);
            SetText(ServerLine, $"Онлайн: {info.Online} из {info.Max} · {info.Version} · пинг {info.PingMs} мс");
            PlayerList.Children.Clear();
            var faces = new List<Task>();
            foreach (string name in info.Players)
            {
                var face = new Image { Width = 18, Height = 18, Margin = new Thickness(0, 0, 6, 0) };
                PlayerList.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 0, 0),
                    Children = { face, new TextBlock { Text = name } },
                });
                faces.Add(ShowFace(face, name));
            }
            await Task.WhenAll(faces);
            async Task ShowFace(Image face, string name) => face.Source = await skins.GetFaceAsync(name);
        }
        catch (Exception ex)
        {
            Log.Error("server status", ex);
            SetText(ServerLine, "Сервер недоступен");
            PlayerList.Children.Clear();
        }
    }

    // -- журнал изменений ----------------------------------------------------

    private async Task FetchChangelogAsync()
    {
        try { ShowChangelog(await Changelog.FetchAsync(http, closing.Token)); }
        catch (Exception ex) { Log.Error("changelog", ex); }
        if (ChangelogList.Children.Count == 0)
            ChangelogList.Children.Add(new TextBlock { Text = "Журнал изменений недоступен" });
    }

    private void ShowChangelog(IReadOnlyList<ReleaseNote> notes)
    {
        // An empty list leaves the panel untouched, so an empty cache neither clears it nor fills
        // it.
        if (notes.Count == 0) return;
        ChangelogList.Children.Clear();
        foreach (ReleaseNote note in notes)
        {
            ChangelogList.Children.Add(new TextBlock { Text = note.Heading, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
            foreach (string change in note.Changes)
                ChangelogList.Children.Add(new TextBlock { Text = "• " + change, TextWrapping = TextWrapping.Wrap });
        }
    }

    // -- обновление лаунчера -------------------------------------------------

    private async Task CheckUpdateAsync()
    {
        update = await SelfUpdate.CheckAsync(http, config.UpdateUrl, closing.Token);
        if (update is null) return;
        UpdateNotes.Text = update.Notes;
        UpdatePanel.Visibility = Visibility.Visible;
        Motion.SlideIn(UpdatePanel, 40);
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        try
        {
            await SelfUpdate.ApplyAsync(http, update!, new Progress<double>(f => UpdateProgress.Value = f), closing.Token);
        }
        catch (Exception ex)
        {
            Log.Error("self-update", ex);
            SetText(UpdateNotes, "Не удалось обновить лаунчер: " + ex.Message);
            UpdateButton.IsEnabled = true;
        }
    }

    // -- починка и полный сброс ----------------------------------------------

    private void OnRepair(object sender, RoutedEventArgs e)
    {
        // Makes the next sync recheck every pack file and reapply the overrides, as PanelTests
        // checks.
        PackSync.ResetState();
        SetText(RepairResult, "Готово: при следующем запуске все файлы игры будут проверены заново.");
    }

    private async void OnFullReset(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Удалить папку игры вместе с модами, настройками и мирами? Скриншоты будут сохранены в «Изображения».",
                "Полный сброс", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Tuple elements are evaluated left to right, so screenshots are copied out before the
            // wipe. shots is null when nothing was saved, and failed lists the paths that couldn't
            // be deleted. A folder not recognised as the game folder throws, and the catch reports
            // it.
            var (shots, failed) = await Task.Run(() => (FullReset.SaveScreenshots(), FullReset.WipeGameDir()));
            string text = "Папка игры очищена." + (shots is null ? "" : $" Скриншоты сохранены в {shots}.");
            if (failed.Count > 0) text += "\nНе удалось удалить:\n" + string.Join("\n", failed);
            SetText(RepairResult, text + "\nСкачайте лаунчер заново со страницы загрузки.");
            DownloadButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Error("full reset", ex);
            SetText(RepairResult, "Сброс не выполнен: " + ex.Message);
        }
    }

    /// <summary>
    /// With UseShellExecute the shell opens the address in the default browser. .NET's default of
    /// false would try to run it as a program.
    /// </summary>
    private void OnDownloadPage(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(FullReset.DownloadPage) { UseShellExecute = true });
}
