using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriVio.Launcher.Core.Backend;

/// <summary>
/// Одна поставка сервера з каталогу лаунчера.
/// <para>
/// Зведені поля (<see cref="Env"/>, <see cref="State"/>, <see cref="Online"/>,
/// <see cref="PlayersOnline"/>, <see cref="MinecraftVersion"/>, <see cref="Loader"/>,
/// <see cref="ModCount"/>, <see cref="LoaderVersion"/>, <see cref="DownloadSize"/>)
/// усі nullable: поставка без них не падає — рядок каталогу лишається з тих полів,
/// що є.
/// </para>
/// </summary>
public sealed record ServerInfo(
    string Id,
    string Slug,
    string GameId,
    string DisplayName,
    string Status,
    string Visibility,
    ServerEndpoint Endpoint,
    string CurrentBuildId,
    string? State = null,
    bool? Online = null,
    int? PlayersOnline = null,
    string? MinecraftVersion = null,
    string? Loader = null,
    string? LoaderVersion = null,
    JsonElement? Description = null,
    long? ModCount = null,
    long? DownloadSize = null,
    JsonElement? Changelog = null,
    string? Env = null);

/// <summary>
/// Назва поточного білда і час його публікації — те, що показує блок
/// «Змінилось у …». Будь-яке з полів може бути <c>null</c>.
/// </summary>
public sealed record BuildChangelog(string? BuildName, DateTimeOffset? PublishedAt);

/// <summary>
/// Похідні факти поставки, що рахуються із зведених полів запису. Чиста
/// статична утиліта над записом поставки.
/// </summary>
public static class ServerFacts
{
    /// <summary>
    /// Опис сервера: рядок — як він лежить; локалізований об'єкт — за мовою
    /// <paramref name="lang"/> з відкатом en→uk; порожнє → <c>null</c>.
    /// </summary>
    public static string? Description(ServerInfo s, string lang)
    {
        if (s.Description is not { } d) return null;
        if (d.ValueKind == JsonValueKind.String) return Clean(d.GetString());
        // Arrays, numbers and null give no description.
        if (d.ValueKind != JsonValueKind.Object) return null;
        // Each language is cleaned separately, so a blank requested translation falls through to
        // en, then uk.
        return Clean(Str(d, lang)) ?? Clean(Str(d, "en")) ?? Clean(Str(d, "uk"));
    }

    /// <summary>Назва лоадера + версія, напр. «NeoForge 20.6.139»; відомі бренди
    /// нормалізуються, невідомі лишаються як є.</summary>
    public static string? LoaderLabel(ServerInfo s)
    {
        var loader = Clean(s.Loader);
        if (loader is null) return null;
        // Matching ignores case, so "FABRIC" becomes "Fabric". An unknown loader keeps its own
        // casing, trimmed.
        var name = loader.ToLowerInvariant() switch
        {
            "neoforge" => "NeoForge",
            "forge" => "Forge",
            "fabric" => "Fabric",
            "quilt" => "Quilt",
            "vanilla" => "Vanilla",
            _ => loader,
        };
        var version = Clean(s.LoaderVersion);
        // A blank version drops the suffix, so "neoforge" with version " " gives "NeoForge".
        return version is null ? name : $"{name} {version}";
    }

    public static string? MinecraftVersion(ServerInfo s) =>
        Clean(s.MinecraftVersion);

    /// <summary>Кількість модів: 0 або поза діапазоном — <c>null</c>.</summary>
    public static int? ModCount(ServerInfo s) =>
        s.ModCount is > 0 and <= 100_000 ? (int)s.ModCount!.Value : null;

    /// <summary>Розмір поставки у байтах; 0/відʼємне — <c>null</c>.</summary>
    public static long? DownloadSize(ServerInfo s) =>
        s.DownloadSize is > 0 ? s.DownloadSize : null;

    /// <summary>
    /// Назва білда й дата публікації з об'єкта <c>changelog</c>. <c>null</c>, коли
    /// об'єкта нема або в ньому нема ні назви, ні коректної дати.
    /// </summary>
    public static BuildChangelog? Changelog(ServerInfo s)
    {
        if (s.Changelog is not { ValueKind: JsonValueKind.Object } o) return null;
        var name = Clean(Str(o, "buildName"));
        var raw = Str(o, "publishedAt");
        // A timestamp without an offset is read as UTC, not local time. An unparseable one becomes
        // null while the build name can still be returned.
        DateTimeOffset? published = raw is not null &&
            DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
                ? dt
                : null;
        // Returning null when both are missing lets the caller hide the change block entirely.
        return name is null && published is null ? null : new BuildChangelog(name, published);
    }

    /// <summary>
    /// Скільки ще потрібно завантажити: для встановленого сервера — <c>null</c>,
    /// інакше розмір поставки (<see cref="DownloadSize"/>).
    /// </summary>
    public static long? NeededBytes(ServerInfo s, bool installed) =>
        installed ? null : DownloadSize(s);

    /// <summary>
    /// Чи бракує місця на диску: лише коли обидва числа відомі й вільне місце
    /// невідʼємне — невідомий розмір або вільне місце не дають хибного попередження.
    /// </summary>
    public static bool NotEnoughSpace(ServerInfo s, bool installed, long? freeBytes) =>
        NeededBytes(s, installed) is { } needed
        && freeBytes is >= 0 and { } free
        && free < needed;

    /// <summary>
    /// Callers must pass an object, because TryGetProperty throws on other kinds. A missing or
    /// non-string property gives null, and the name match is case-sensitive.
    /// </summary>
    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Trims the value, and whitespace-only counts as absent.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}

/// <summary>
/// Спільні правила каталогу поставок: хто видний (<c>published</c>/<c>maintenance</c>),
/// а хто ні, і звідки береться стан/онлайн/гравці: лайв-рядок статусу переважає,
/// запис поставки — запасний.
/// </summary>
public static class ServerCatalog
{
    /// <summary>
    /// Only these two statuses are listed, compared without regard to case.
    /// </summary>
    public static bool IsListed(ServerInfo s) =>
        string.Equals(s.Status, "published", StringComparison.OrdinalIgnoreCase)
        || string.Equals(s.Status, "maintenance", StringComparison.OrdinalIgnoreCase);

    /// <summary>Лише ті поставки, що видно в лаунчері.</summary>
    public static List<ServerInfo> Listed(IEnumerable<ServerInfo> servers) =>
        servers.Where(IsListed).ToList();

    /// <summary>
    /// Стан картки: лайв-рядок → снапшот → <c>maintenance</c> при
    /// <c>status=maintenance</c> → <c>null</c> (стан невідомий). Результат — у
    /// нижньому регістрі.
    /// </summary>
    public static string? StateOf(ServerInfo s, ServerStatusItem? live)
    {
        // The order is live, then snapshot, then status. So a non-empty live state such as
        // "online" hides status=maintenance from this overload. A whitespace-only state falls
        // through to the next source.
        var state = NonEmpty(live?.State)
            ?? NonEmpty(s.State)
            ?? (string.Equals(s.Status, "maintenance", StringComparison.OrdinalIgnoreCase) ? MaintenanceState : null);
        // Lowercasing lets IsMaintenance compare ordinally with MaintenanceState, so "Maintenance"
        // from any source still matches.
        return state?.ToLowerInvariant();
    }

    /// <summary>
    /// Гравці онлайн: лайв-рядок вирішальний; без нього — зведені поля запису
    /// (<paramref name="s"/>.<see cref="ServerInfo.Online"/>). <c>null</c> = невідомо
    /// або сервер не в мережі.
    /// </summary>
    public static int? PlayersOf(ServerInfo s, ServerStatusItem? live)
    {
        // Without a live row, a record marked online but with no player count shows 0 players. An
        // online flag that is null or false gives null.
        if (live is null) return s.Online == true ? (s.PlayersOnline ?? 0) : null;
        // A live row decides alone: when it reports offline, the record's count is ignored.
        return live.Online ? live.PlayersOnline : null;
    }

    /// <summary>
    /// Чи сервер на обслуговуванні: за станом картки або за станом сервісів
    /// (<paramref name="status"/>).
    /// </summary>
    public static bool IsMaintenance(ServerInfo s, ServerStatusItem? live, LauncherServiceStatus? status) =>
        IsMaintenance(s, live) || ServiceHealth.IsServerMaintenance(status, s.Id);

    /// <summary>
    /// Чи сервер на обслуговуванні за станом картки: лайв-стан переважає над
    /// снапшотом.
    /// </summary>
    public static bool IsMaintenance(ServerInfo s, ServerStatusItem? live) =>
        StateOf(s, live) == MaintenanceState;

    /// <summary>Стан «на обслуговуванні».</summary>
    private const string MaintenanceState = "maintenance";

    /// <summary>
    /// Unlike Clean, this keeps surrounding whitespace.
    /// </summary>
    private static string? NonEmpty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;
}

/// <summary>
/// Одна сторінка курсорної пагінації: <c>NextCursor</c> — <c>null</c>, коли
/// сторінки скінчились.
/// </summary>
public sealed record Page<T>(List<T> Items, string? NextCursor);
