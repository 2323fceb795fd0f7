// Stand-in for the game's CGI server: the in-memory state it keeps (accounts, access tokens, SMS
// codes, WeChat tickets, client reports). Tests running the stand-in in-process read and set it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Stubs;

public sealed class StubAccount
{
    public string Account { get; init; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayId { get; init; } = "";
    public string CreateTime { get; init; } = "";
    public string Phone { get; set; } = "";
    public string RealName { get; set; } = "";
    public string RealIdCard { get; set; } = "";
    public string WxId { get; set; } = "";

    /// <summary>
    /// Devices whose sign-in passed phone verification; a login from any other device answers
    /// ISVerify 0 while a phone is bound.
    /// </summary>
    public HashSet<string> VerifiedDevices { get; } = new(StringComparer.Ordinal);
}

public sealed class StubState
{
    /// <summary>Policy answered to CENTER_REQ_ISMSG: registration needs an SMS code.</summary>
    public bool RequireSms { get; set; } = true;

    /// <summary>Registration needs one of <see cref="RegisterCodes"/> (each usable once).</summary>
    public bool RequireRegisterCode { get; set; }

    /// <summary>Registration needs a scanned WeChat ticket.</summary>
    public bool RequireWx { get; set; }

    public HashSet<string> RegisterCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An access token older than this answers 498 until it is refreshed.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(2);

    /// <summary>WeChat identity a scan gives when the scan page names none.</summary>
    public string DefaultWxId { get; set; } = "wx-user";

    public ConcurrentDictionary<string, StubAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The last SMS code sent to each phone.</summary>
    public ConcurrentDictionary<string, string> SmsCodes { get; } = new(StringComparer.Ordinal);

    public ConcurrentQueue<Cpb_ClientReportItem> ClientReports { get; } = new();

    internal readonly object Gate = new();
    internal readonly Dictionary<string, IssuedToken> Tokens = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, WxTicket> WxTickets = new(StringComparer.Ordinal);
    private int _nextDisplayId = 100001;

    internal sealed class IssuedToken
    {
        public required string Account { get; init; }
        public string DeviceId { get; init; } = "";
        public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    internal sealed class WxTicket
    {
        public int Purpose { get; init; }
        public DateTimeOffset IssuedAt { get; } = DateTimeOffset.UtcNow;
        public string? ScannedWxId { get; set; }
    }

    /// <summary>Makes an issued access token expired: the next call with it gets 498.</summary>
    public bool ExpireToken(string token)
    {
        lock (Gate)
        {
            if (!Tokens.TryGetValue(token, out var issued)) return false;
            issued.IssuedAt = DateTimeOffset.MinValue;
            return true;
        }
    }

    internal bool IsExpired(IssuedToken token) => DateTimeOffset.UtcNow - token.IssuedAt > TokenLifetime;

    internal string IssueToken(string account, string deviceId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Tokens[token] = new IssuedToken { Account = account, DeviceId = deviceId };
        return token;
    }

    internal StubAccount CreateAccount(string account, string password, string name) => new()
    {
        Account = account,
        Password = password,
        Name = name,
        DisplayId = (_nextDisplayId++).ToString(),
        CreateTime = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss"),
    };

    /// <summary>Makes up a 6-digit code for the phone, keeps it and prints it.</summary>
    internal string SendSms(string phone)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        SmsCodes[phone] = code;
        Console.WriteLine($"[stub] SMS to {phone}: {code}");
        return code;
    }

    /// <summary>True when the code is the last one sent to the phone; it is used up then.</summary>
    internal bool TakeSms(string phone, string? code) => HasSms(phone, code) && SmsCodes.TryRemove(phone, out _);

    internal bool HasSms(string phone, string? code) =>
        !string.IsNullOrEmpty(phone) && !string.IsNullOrWhiteSpace(code)
        && SmsCodes.TryGetValue(phone, out var sent) && sent == code.Trim();

    internal StubAccount? FindByPhone(string phone) =>
        string.IsNullOrEmpty(phone) ? null : Accounts.Values.FirstOrDefault(a => a.Phone == phone);
}
