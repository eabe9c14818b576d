// Stand-in for the SelnoNor backend (stubs/): an in-memory minimal API serving under /api what the app's
// ApiService calls, so the client runs without the real backend, which commands the VPN servers and is not
// rebuilt. Billing is a stand-in as well: the payment page takes no payment, and an order stays unpaid
// unless a test's own call marks it paid (MarkPaid).
using System.Security.Cryptography;

namespace SelnoNor.Stubs;

public sealed class StubApi
{
    private static readonly Plan[] Plans =
    [
        new("month", "1 месяц", "299 ₽", 1),
        new("year", "12 месяцев", "2490 ₽", 12),
    ];

    private static readonly (string Country, string FlagEmoji, Server[] Servers)[] Groups =
    [
        ("Германия", "🇩🇪", [new("de-fra-1", "Frankfurt #1", "Франкфурт", "ONLINE"), new("de-ber-1", "Berlin #1", "Берлин", "OFFLINE")]),
        ("Нидерланды", "🇳🇱", [new("nl-ams-1", "Amsterdam #1", "Амстердам", "ONLINE")]),
        ("Финляндия", "🇫🇮", [new("fi-hel-1", "Helsinki #1", "Хельсинки", "ONLINE")]),
    ];

    private readonly object _lock = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _accessTokens = new();
    private readonly Dictionary<string, Account> _refreshTokens = new();
    private readonly Dictionary<string, Order> _orders = new();
    private readonly Dictionary<string, string> _clientIps = new();
    private Release? _release;

    public WebApplication App { get; }

    /// <summary>Client error reports as received.</summary>
    public List<ErrorReport> Reports { get; } = new();

    private StubApi(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        App = builder.Build();
        Map();
    }

    /// <summary>Builds the stub with the host's arguments (--urls); RunAsync or StartAsync on App starts it.</summary>
    public static StubApi Create(string[] args) => new(args);

    // --- Test-only calls ---

    public void MarkPaid(string orderId)
    {
        lock (_lock)
        {
            var order = _orders[orderId];
            order.Status = "PAID";
            var from = order.Account.PaidUntil > DateTimeOffset.UtcNow ? order.Account.PaidUntil!.Value : DateTimeOffset.UtcNow;
            order.Account.PaidUntil = from.AddMonths(Plans.Single(p => p.ProductId == order.ProductId).Months);
        }
    }

    public void PublishRelease(string version, byte[] installer, string? notes = null)
    {
        lock (_lock) _release = new Release(version, installer, notes);
    }

    public void ExpireAccessTokens()
    {
        lock (_lock) _accessTokens.Clear();
    }

    // --- Endpoints ---

    private void Map()
    {
        App.MapGet("/ping", () => "pong");
        App.MapGet("/pay/{orderId}", (string orderId) => Results.Content(
            $"<html><body><h1>Заказ {orderId}</h1><p>Стенд: оплата здесь не принимается.</p></body></html>",
            "text/html; charset=utf-8"));
        App.MapGet("/downloads/{file}", (string file) =>
        {
            lock (_lock)
                return _release is not null && file == _release.FileName
                    ? Results.File(_release.Installer, "application/octet-stream")
                    : Error(404, "Файл не найден");
        });

        var api = App.MapGroup("/api");
        api.MapPost("/auth/register", (Credentials body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
                return Error(400, "Введите email и пароль");
            lock (_lock)
            {
                if (_accounts.ContainsKey(body.Email)) return Error(409, "Пользователь с таким email уже существует");
                var account = new Account(NewToken()[..8], body.Email, Hash(body.Password));
                _accounts[body.Email] = account;
                return Results.Json(Issue(account));
            }
        });
        api.MapPost("/auth/login", (Credentials body) =>
        {
            lock (_lock)
                return _accounts.TryGetValue(body.Email ?? "", out var account) && account.PasswordHash == Hash(body.Password ?? "")
                    ? Results.Json(Issue(account))
                    : Error(401, "Неверный email или пароль");
        });
        api.MapPost("/auth/refresh", (RefreshBody body) =>
        {
            lock (_lock)
                return _refreshTokens.Remove(body.RefreshToken ?? "", out var account)
                    ? Results.Json(Issue(account))
                    : Error(401, "Сессия истекла, войдите снова");
        });
        api.MapPost("/auth/logout", (RefreshBody body) =>
        {
            lock (_lock)
            {
                if (_refreshTokens.Remove(body.RefreshToken ?? "", out var account))
                {
                    foreach (var token in _accessTokens.Where(t => t.Value == account).Select(t => t.Key).ToList())
                        _accessTokens.Remove(token);
                }
            }
            return Results.Json(new { ok = true });
        });

        // Everything else needs the bearer.
        var user = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            Account? account;
            lock (_lock) _accessTokens.TryGetValue(header.StartsWith("Bearer ") ? header[7..] : "", out account);
            if (account is null) return Error(401, "Требуется вход");
            ctx.HttpContext.Items[nameof(Account)] = account;
            return await next(ctx);
        });

        user.MapGet("/users/me", (HttpContext ctx) => Me(Caller(ctx)));
        user.MapPatch("/users/me", (HttpContext ctx, ProfileBody body) =>
        {
            var account = Caller(ctx);
            lock (_lock)
            {
                if (!string.IsNullOrWhiteSpace(body.Email) && !body.Email.Equals(account.Email, StringComparison.OrdinalIgnoreCase))
                {
                    if (_accounts.ContainsKey(body.Email)) return Error(409, "Пользователь с таким email уже существует");
                    _accounts.Remove(account.Email);
                    account.Email = body.Email;
                    _accounts[body.Email] = account;
                }
                return Me(account);
            }
        });
        user.MapPut("/users/me/device", (HttpContext ctx, DeviceBody body) =>
        {
            lock (_lock) Caller(ctx).DeviceId = body.DeviceId;
            return Results.Json(new { ok = true });
        });
        user.MapGet("/users/me/blacklist", (HttpContext ctx) => Caller(ctx).Blacklist);
        user.MapPut("/users/me/blacklist", (HttpContext ctx, BlacklistBody body) =>
        {
            lock (_lock) return Caller(ctx).Blacklist = body.Items ?? [];
        });

        user.MapGet("/servers", (HttpContext ctx) => Groups.Select(g => new
        {
            country = g.Country,
            flagEmoji = g.FlagEmoji,
            // Every server's probe is this stub's own /ping.
            servers = g.Servers.Select(s => new
            {
                id = s.Id, name = s.Name, city = s.City, ipv4 = "127.0.0.1",
                probePort = ctx.Request.Host.Port ?? 80, status = s.Status,
            }),
        }));
        user.MapPost("/servers/{serverId}/peers", (HttpContext ctx, string serverId, PeerBody body) =>
        {
            var server = Groups.SelectMany(g => g.Servers).FirstOrDefault(s => s.Id == serverId);
            if (server is null) return Error(404, "Сервер не найден");
            if (server.Status != "ONLINE") return Error(409, "Сервер недоступен");
            if (!IsKey(body.PublicKey)) return Error(400, "Некорректный публичный ключ");
            lock (_lock)
            {
                if (!_clientIps.TryGetValue(body.PublicKey!, out var clientIp))
                    _clientIps[body.PublicKey!] = clientIp = $"10.8.{(_clientIps.Count + 2) / 250}.{(_clientIps.Count + 2) % 250}/32";
                Caller(ctx).Peers[serverId] = body.PublicKey!;
                return Results.Json(new
                {
                    serverId, clientIp, dns = new[] { "10.8.0.1" }, mtu = 1420, serverPublicKey = server.PublicKey,
                    serverEndpoint = "127.0.0.1", endpointPort = 51820, keepalive = 25,
                });
            }
        });
        user.MapDelete("/servers/{serverId}/peers", (HttpContext ctx, string serverId) =>
        {
            lock (_lock) return Results.Json(new { ok = Caller(ctx).Peers.Remove(serverId) });
        });

        user.MapGet("/subscription/plans", () => Plans.Select(p => new { productId = p.ProductId, title = p.Title, price = p.Price }));
        user.MapGet("/subscription", (HttpContext ctx) =>
        {
            var until = Caller(ctx).PaidUntil;
            var active = until > DateTimeOffset.UtcNow;
            return new { hasActive = active, subscription = active ? new { validUntil = until!.Value.ToString("O") } : null };
        });
        user.MapPost("/subscription/verify", (HttpContext ctx, VerifyBody body) =>
        {
            lock (_lock)
                return _orders.TryGetValue(body.OrderId ?? "", out var order) && order.Account == Caller(ctx)
                    ? Results.Json(new { hasActive = order.Account.PaidUntil > DateTimeOffset.UtcNow })
                    : Error(404, "Заказ не найден");
        });
        user.MapPost("/payments/initiate", (HttpContext ctx, PaymentBody body) =>
        {
            if (Plans.All(p => p.ProductId != body.ProductId)) return Error(404, "Тариф не найден");
            var order = new Order(NewToken()[..16], Caller(ctx), body.ProductId!);
            lock (_lock) _orders[order.Id] = order;
            return Results.Json(new { orderId = order.Id, paymentUrl = $"{BaseUrl(ctx)}/pay/{order.Id}" });
        });
        user.MapGet("/payments/{orderId}", (HttpContext ctx, string orderId) =>
        {
            lock (_lock)
                return _orders.TryGetValue(orderId, out var order) && order.Account == Caller(ctx)
                    ? Results.Json(new { orderId, status = order.Status })
                    : Error(404, "Заказ не найден");
        });

        user.MapGet("/referral/me", (HttpContext ctx) =>
        {
            var account = Caller(ctx);
            return new { code = account.Id.ToUpperInvariant(), invitedCount = 0 };
        });
        user.MapGet("/app/windows/latest", (HttpContext ctx) =>
        {
            lock (_lock)
                return _release is null
                    ? Results.Ok()
                    : Results.Json(new
                    {
                        version = _release.Version, isPublished = true, downloadUrl = $"{BaseUrl(ctx)}/downloads/{_release.FileName}",
                        sizeBytes = _release.Installer.LongLength, notes = _release.Notes,
                    });
        });
        user.MapPost("/client-errors/report", (ErrorReport body) =>
        {
            lock (_lock) Reports.Add(body);
            return Results.Json(new { ok = true });
        });
    }

    /// <summary>A new access and refresh token pair; the caller holds the lock.</summary>
    private object Issue(Account account)
    {
        var access = NewToken();
        var refresh = NewToken();
        _accessTokens[access] = account;
        _refreshTokens[refresh] = account;
        return new { accessToken = access, refreshToken = refresh };
    }

    private static Account Caller(HttpContext ctx) => (Account)ctx.Items[nameof(Account)]!;

    private static object Me(Account account) => new { id = account.Id, email = account.Email };

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password)));

    private static bool IsKey(string? base64)
    {
        var bytes = new byte[32];
        return Convert.TryFromBase64String(base64 ?? "", bytes, out var length) && length == 32;
    }

    private sealed record Plan(string ProductId, string Title, string Price, int Months);

    private sealed record Server(string Id, string Name, string City, string Status)
    {
        public string PublicKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    }

    private sealed record Release(string Version, byte[] Installer, string? Notes)
    {
        public string FileName => $"SelnoNorSetup-{Version}.exe";
    }

    private sealed class Account(string id, string email, string passwordHash)
    {
        public string Id { get; } = id;
        public string Email { get; set; } = email;
        public string PasswordHash { get; } = passwordHash;
        public string? DeviceId { get; set; }
        public List<BlacklistItem> Blacklist { get; set; } = [];
        public Dictionary<string, string> Peers { get; } = new();
        public DateTimeOffset? PaidUntil { get; set; }
    }

    private sealed class Order(string id, Account account, string productId)
    {
        public string Id { get; } = id;
        public Account Account { get; } = account;
        public string ProductId { get; } = productId;
        public string Status { get; set; } = "PENDING";
    }

    public sealed record Credentials(string? Email, string? Password);
    public sealed record RefreshBody(string? RefreshToken);
    public sealed record ProfileBody(string? Email);
    public sealed record DeviceBody(string? DeviceId, string? Platform);
    public sealed record BlacklistItem(string PackageName, string AppName, bool Enabled);
    public sealed record BlacklistBody(List<BlacklistItem>? Items);
    public sealed record PeerBody(string? PublicKey);
    public sealed record PaymentBody(string? ProductId);
    public sealed record VerifyBody(string? OrderId);
    public sealed record ErrorReport(string? Message, string? Context, string? AppVersion, string? Os);
}
