using SelnoNor.App.Core.Apps;
using SelnoNor.App.Core.Network;
using SelnoNor.App.Core.Update;
using SelnoNor.App.Core.Vpn;
using SelnoNor.App.Ui.Auth;
using SelnoNor.App.Ui.Split;
using SelnoNor.App.Ui.Subscription;
using SelnoNor.App.Ui.Update;
using SelnoNor.Stubs;

namespace SelnoNor.App.Tests;

/// <summary>The stand-in backend on the address the test assembly's metadata gives AppContainer.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    /// <summary>
    /// Built once for the whole collection, so accounts, orders, tokens and the published release
    /// carry over from test to test; that is why each test signs up with a fresh random email.
    /// </summary>
    public StubApi Stub { get; } = StubApi.Create(["--urls", "http://127.0.0.1:48611"]);

    /// <summary>What stubs/xdg-open was asked to open, a line each.</summary>
    public string OpenedLog { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "opened");

    public Task InitializeAsync()
    {
        // Prepending the build output folder to PATH, with the Unix ':' separator, makes the
        // xdg-open placed there be found before any system one.
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("SELNONOR_OPENED", OpenedLog);
        // StartAsync completes once the server is listening, so tests can send requests as soon as
        // the fixture is initialized.
        return Stub.App.StartAsync();
    }

    public Task DisposeAsync() => Stub.App.StopAsync();

    /// <summary>Waits for the next target that xdg-open records after the given count of lines.</summary>
    public async Task<string> NextOpenedAsync(int seen)
    {
        // Polls every 100 ms for at most 50 rounds, about five seconds. For example, with seen = 3
        // it waits until the log has 4 lines and returns the fourth. If no new line arrives in
        // time, ElementAt throws and the test fails.
        for (var i = 0; i < 50 && OpenedCount() <= seen; i++) await Task.Delay(100);
        return File.ReadLines(OpenedLog).ElementAt(seen);
    }

    /// <summary>
    /// A missing log counts as 0 lines. Tests take this count before acting and pass it to
    /// NextOpenedAsync.
    /// </summary>
    public int OpenedCount() => File.Exists(OpenedLog) ? File.ReadLines(OpenedLog).Count() : 0;

    /// <summary>An AppContainer whose config folder is the given one, or a new one.</summary>
    public static AppContainer NewContainer(AppContainer? sameFolderAs = null)
    {
        // The variable is process-wide and is set just before construction. Taking the parent of
        // another container's DataDirectory reuses that container's folder, which is how the tests
        // model a restart.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sameFolderAs is null
            ? Directory.CreateTempSubdirectory().FullName
            : Path.GetDirectoryName(sameFolderAs.DataDirectory));
        return new AppContainer();
    }

    public static async Task<AppContainer> SignedInAsync()
    {
        var container = NewContainer();
        // Registering leaves the container holding tokens. The random address avoids the 409 the
        // shared stub returns for an email it already has.
        await container.AuthRepository.RegisterAsync($"{Guid.NewGuid():N}@example.test", "secret1");
        return container;
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<StubFixture>;

[Collection("api")]
public sealed class ApiTests(StubFixture fixture)
{
    [Fact]
    public async Task RegisteredSessionSurvivesRestartAndWrongPasswordGivesServerMessage()
    {
        using var first = StubFixture.NewContainer();
        var email = $"{Guid.NewGuid():N}@example.test";
        await first.AuthRepository.RegisterAsync(email, "secret1");

        // The second container on the same folder must restore the session and the last email from
        // disk, without signing in again.
        using var restarted = StubFixture.NewContainer(first);
        Assert.True(await restarted.AuthRepository.EnsureSessionAsync());
        Assert.Equal(email, await restarted.AuthRepository.LastEmailAsync());
        Assert.Equal(email, (await restarted.ProfileRepository.MeAsync()).Email);

        // The stub answers a wrong password with 401 and a JSON message, and ErrorParser must
        // yield that message text.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => restarted.AuthRepository.LoginAsync(email, "wrong"));
        Assert.Equal("Неверный email или пароль", ErrorParser.Message(ex));
        // A container on a fresh folder has no stored tokens, so no session can be restored.
        Assert.False(await StubFixture.NewContainer().AuthRepository.EnsureSessionAsync());
    }

    [Fact]
    public async Task SignInScreenRegistersThenLogsInAndSendsNothingWhenEmpty()
    {
        using var container = StubFixture.NewContainer();
        var email = $"{Guid.NewGuid():N}@example.test";
        var vm = new AuthViewModel(container.AuthRepository) { Email = email };
        var loggedIn = 0;
        vm.LoggedIn += () => loggedIn++;

        // The password is still empty, so the submit must stop at validation with the same text
        // the stub returns for a 400, and LoggedIn must not fire.
        await vm.SubmitAsync();
        Assert.Equal("Введите email и пароль", vm.Error);
        Assert.Equal(0, loggedIn);

        vm.Password = "secret1";
        // This switch leaves Login mode (the later switch returns to it), so this submit registers
        // the account and raises the first LoggedIn.
        vm.SwitchModeCommand.Execute(null);
        await vm.SubmitAsync();
        // Logging out here makes the second LoggedIn come from a real login rather than from a
        // kept session.
        await container.AuthRepository.LogoutAsync();

        vm.SwitchModeCommand.Execute(null);
        Assert.Equal(AuthMode.Login, vm.Mode);
        await vm.SubmitAsync();
        Assert.Null(vm.Error);
        Assert.Equal(2, loggedIn);
        Assert.True(await container.AuthRepository.IsLoggedInAsync());
        Assert.Equal(email, (await container.ProfileRepository.MeAsync()).Email);
    }

    [Fact]
    public async Task ExpiredAccessIsRefreshedOnceRefusedRefreshEndsSessionAndLogoutClears()
    {
        using var container = await StubFixture.SignedInAsync();
        var events = new List<SessionEvent>();
        container.ApiClient.SessionEventRaised += events.Add;

        // Requests refused together share one refresh: the stub rotates refresh tokens, so a second
        // refresh with the old one would be refused.
        fixture.Stub.ExpireAccessTokens();
        // All three calls get 401 together. If each one refreshed on its own, the stub's removal
        // of the used refresh token would refuse the later ones and an event would be raised.
        await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => container.Api.MeAsync()));
        Assert.Empty(events);

        // Tokens the stub never issued give a 401 whose refresh is also refused. That must end the
        // session exactly once and clear the stored refresh token.
        await container.TokenStore.SaveAsync("stale", "revoked");
        var ex = await Assert.ThrowsAsync<ApiException>(() => container.Api.MeAsync());
        Assert.Equal(401, ex.StatusCode);
        Assert.Equal([SessionEvent.SessionExpired], events);
        Assert.Null(await container.TokenStore.RefreshTokenAsync());
        Assert.False(await container.AuthRepository.IsLoggedInAsync());

        // With no refresh token left, the next 401 must be reported as LoginRequired, not as a
        // second SessionExpired.
        await Assert.ThrowsAsync<ApiException>(() => container.Api.MeAsync());
        Assert.Equal(SessionEvent.LoginRequired, events[^1]);

        await container.AuthRepository.LoginAsync((await container.AuthRepository.LastEmailAsync())!, "secret1");
        var refreshToken = await container.TokenStore.RefreshTokenAsync();
        // On logout the stub removes this refresh token and its access tokens, so reusing the
        // token afterwards must be refused.
        await container.AuthRepository.LogoutAsync();
        Assert.False(await container.AuthRepository.IsLoggedInAsync());
        await Assert.ThrowsAsync<ApiException>(() => container.Api.RefreshAsync(new RefreshRequest { RefreshToken = refreshToken! }));
    }

    [Fact]
    public async Task ServersArePingedConnectedAndRemembered()
    {
        using var container = await StubFixture.SignedInAsync();
        var servers = (await container.ServersRepository.GroupsAsync()).SelectMany(g => g.Servers).ToList();
        // The stub lists one OFFLINE server, so the test picks an ONLINE one and also checks that
        // the offline status survives mapping.
        var online = servers.First(s => s.Status == ServerStatusDto.ONLINE);
        Assert.Contains(servers, s => s.Status == ServerStatusDto.OFFLINE);

        // The stub points every probe at its own /ping. The second assertion checks that the
        // result is also kept on the server object.
        Assert.NotNull(await container.ServersRepository.PingAsync(online));
        Assert.NotNull(online.PingMs);

        // Thirty-two bytes of 7 encode to a key that passes the stub's check of exactly 32 decoded
        // bytes.
        var publicKey = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
        var config = await container.ServersRepository.ConnectAsync(online, publicKey);
        var text = WgConfigWriter.Build(config, publicKey, publicKey);
        Assert.Matches(@"Address = 10\.8\.\d+\.\d+/32", text);
        Assert.Contains("Endpoint = 127.0.0.1:51820", text);
        Assert.True((await container.ServersRepository.DisconnectAsync(online.Id)).Ok);

        // A settings file cut short by a crash is replaced on the next save.
        File.WriteAllText(Path.Combine(container.DataDirectory, "app_settings.json"), "{\"SelectedServerId\": \"de");
        // The truncated JSON must not stop the save. The restarted container then reads the
        // selected id back from the rewritten file.
        await container.ServersRepository.SetSelectedServerAsync(online.Id);
        using var restarted = StubFixture.NewContainer(container);
        Assert.Equal(online.Id, await restarted.ServersRepository.SelectedServerIdAsync());
    }

    [Fact]
    public async Task SplitTunnelSaveStoresExcludedAppsOnServerAndInCache()
    {
        using var container = await StubFixture.SignedInAsync();
        var vm = new SplitTunnelViewModel(container.AppsProvider, container.ProfileRepository, container.SettingsStore);
        // No Start-menu shortcuts on Linux: the rows are placed by hand.
        vm.Apps.Add(new AppRowVm(new InstalledApp(@"C:\Apps\game.exe", "game"), false));
        vm.Apps.Add(new AppRowVm(new InstalledApp(@"C:\Apps\bank.exe", "bank"), false));

        // Only bank is toggled, so after saving both the server blacklist and the local cache must
        // hold just that path.
        vm.ToggleCommand.Execute(@"C:\Apps\bank.exe");
        await vm.SaveAsync();

        Assert.Null(vm.Error);
        Assert.Equal([@"C:\Apps\bank.exe"], (await container.ProfileRepository.GetBlacklistAsync()).Select(b => b.PackageName));
        Assert.Equal([@"C:\Apps\bank.exe"], (await container.SettingsStore.BlacklistCacheAsync()).Select(b => b.PackageName));
    }

    [Fact]
    public async Task PurchaseOpensPaymentPageAndOnlyAPaidOrderActivates()
    {
        using var container = await StubFixture.SignedInAsync();
        var vm = new SubscriptionViewModel(container.SubscriptionRepository);
        await vm.LoadAsync();
        // A freshly registered account has no paid-until date, so the stub reports no active
        // subscription.
        Assert.Equal("Нет активной подписки", vm.StatusTitle);
        Assert.NotEmpty(vm.Plans);

        var seen = fixture.OpenedCount();
        await vm.PurchaseAsync(vm.Plans[0]);
        // The payment URL reaches the test only through the opener log. Its last path segment is
        // the order id the stub generated.
        var paymentUrl = await fixture.NextOpenedAsync(seen);
        Assert.Contains("/pay/", paymentUrl);
        // Restoring before MarkPaid must still show no subscription, because the stub never marks
        // an order paid on its own.
        await vm.RestoreAsync();
        Assert.Equal("Нет активной подписки", vm.StatusTitle);

        fixture.Stub.MarkPaid(paymentUrl.Split('/')[^1]);
        await vm.RestoreAsync();
        Assert.Equal("Подписка активна", vm.StatusTitle);
        Assert.NotNull(vm.StatusDetail);
    }

    [Fact]
    public async Task UpdateIsFoundDownloadedAndLaunchedAndAFailedDownloadOffersRetry()
    {
        using var container = await StubFixture.SignedInAsync();
        var checker = new UpdateChecker(container.Api);
        fixture.Stub.PublishRelease("0.9.0", [1]);
        // Null here and a release for 99.1.0 below show that the checker compares versions instead
        // of offering whatever is published.
        Assert.Null(await checker.CheckAsync());

        byte[] installer = [0x4d, 0x5a, 1, 2, 3];
        fixture.Stub.PublishRelease("99.1.0", installer);
        var release = await checker.CheckAsync();
        Assert.Equal("99.1.0", release!.Version);

        var vm = new UpdateViewModel(release, checker);
        var ready = false;
        vm.UpdateReady += () => ready = true;
        var seen = fixture.OpenedCount();
        await vm.DownloadAndRunAsync();
        Assert.True(ready);
        // The opened path is read back and must equal the published bytes, so the download is
        // checked end to end.
        Assert.Equal(installer, File.ReadAllBytes(await fixture.NextOpenedAsync(seen)));

        // A newer release replaces the file the older one pointed to.
        fixture.Stub.PublishRelease("99.2.0", installer);
        // The stub serves only the current release's file name, so the 99.1.0 URL now gets 404.
        // The view model must then offer a retry and still allow downloading.
        var stale = new UpdateViewModel(release, checker);
        await stale.DownloadAndRunAsync();
        Assert.Equal("Повторить", stale.ActionText);
        Assert.True(stale.CanDownload);
    }
}
