// Stand-in for the game's CGI server: answers each CID the launcher sends with the message its
// caller parses, computed from the request and the in-memory state. Result codes are the ones
// AuthErrorCatalog names; HTTP 498 = expired access token, 499 = unknown token, 404 = unknown CID.
using System.Text.RegularExpressions;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Stubs;

internal sealed class StubCgi(StubState state, string storageDir, Func<string> baseUrl)
{
    /// <summary>CIDs that act on the signed-in account and so need a live AccessToken.</summary>
    private static readonly HashSet<CID> NeedsToken =
    [
        CID.CENTER_REQ_SENDMSG_VERIFY_SMS, CID.CENTER_REQ_SENDMSG_CANCEL_ACCOUNT_SMS,
        CID.CENTER_REQ_PLAYER_VERIFY, CID.CENTER_REQ_PLAYER_BINDING,
        CID.CENTER_REQ_PLAYER_CHANGE_BINDING_PHONE, CID.CENTER_REQ_PLAYER_CANCEL_ACCOUNT,
        CID.CENTER_REQ_REALNAME_ANNUNCIATE, CID.LOGGER_REQ_CLIENT_REPORT,
    ];

    private static readonly TimeSpan WxTicketLifetime = TimeSpan.FromMinutes(5);

    public (int Status, IMessage? Body) Handle(int cidValue, byte[] body, string? token)
    {
        var cid = (CID)cidValue;
        if (!System.Enum.IsDefined(cid)) return (404, null);
        lock (state.Gate)
        {
            StubAccount? account = null;
            StubState.IssuedToken? issued = null;
            // The news may be read signed out; a token sent with it is still checked.
            if (NeedsToken.Contains(cid) || (cid == CID.CENTER_REQ_ANNUNCIATE && !string.IsNullOrEmpty(token)))
            {
                if (string.IsNullOrEmpty(token) || !state.Tokens.TryGetValue(token, out issued)
                    || !state.Accounts.TryGetValue(issued.Account, out account))
                    return (499, null);
                if (state.IsExpired(issued)) return (498, null);
            }

            return cid switch
            {
                CID.CENTER_REQ_ISMSG => (200, new Cpb_ISMsgResp
                {
                    ISMsg = state.RequireSms ? 1 : 0,
                    ISRegisterCode = state.RequireRegisterCode ? 1 : 0,
                    ISWx = state.RequireWx ? 1 : 0,
                }),
                CID.CENTER_REQ_LOGIN_REQUEST => (200, Login(Cpb_LoginReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_REGISTER_REQUEST => (200, Register(Cpb_LoginReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_REFRESH_TOKEN => Refresh(Cpb_RefreshTokenReq.Parser.ParseFrom(body)),
                CID.CENTER_REQ_SENDMSG_SMS => (200, SendSms(GM_Phone_SendMsgReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_FORGET_THE_PASSWORD => (200, ForgetPassword(Cpb_ForgetThePasswordReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_SENDMSG_VERIFY_SMS => (200, SendToOwnPhone(account!)),
                CID.CENTER_REQ_SENDMSG_CANCEL_ACCOUNT_SMS => (200, SendToOwnPhone(account!)),
                CID.CENTER_REQ_PLAYER_VERIFY => (200, Verify(account!, issued!, Cpb_MsgVertifycodeReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_PLAYER_BINDING => (200, Bind(account!, Cpb_MsgVertifycodeReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_PLAYER_CHANGE_BINDING_PHONE => (200, ChangePhone(account!, Cpb_ChangeBindingPhoneReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_PLAYER_CANCEL_ACCOUNT => (200, Cancel(account!, Cpb_MsgVertifycodeReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_REALNAME_ANNUNCIATE => (200, RealName(account!, Cpb_RealNameAnnunciateReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_ANNUNCIATE => (200, Announcements(Cpb_GetAnnunciate.Parser.ParseFrom(body))),
                CID.CENTER_REQ_WX_PC_TICKET => (200, WxTicket(Cpb_WxPCTicketReq.Parser.ParseFrom(body))),
                CID.CENTER_REQ_WX_AUTH_POLL => (200, new Cpb_WxAuthPollResp { Result = WxPoll(Cpb_WxAuthPollReq.Parser.ParseFrom(body).Token) }),
                CID.LOGGER_REQ_CLIENT_REPORT => (200, Report(Cpb_ClientReportReq.Parser.ParseFrom(body))),
                _ => (404, null),
            };
        }
    }

    private Cpb_LoginResp Login(Cpb_LoginReq req)
    {
        StubAccount? account;
        if (!string.IsNullOrEmpty(req.WxToken))
        {
            var wx = TakeScannedWxId(req.WxToken, out var code);
            if (wx is null) return new Cpb_LoginResp { Result = code };
            account = state.Accounts.Values.FirstOrDefault(a => a.WxId == wx);
            if (account is null) return new Cpb_LoginResp { Result = 13 };
        }
        else
        {
            if (!state.Accounts.TryGetValue(req.Account ?? "", out account)) return new Cpb_LoginResp { Result = 13 };
            if (account.Password != req.Password) return new Cpb_LoginResp { Result = 14 };
        }

        return SignedIn(account, req);
    }

    private Cpb_LoginResp Register(Cpb_LoginReq req)
    {
        var name = string.IsNullOrEmpty(req.Name) ? req.Account : req.Name;
        var code = req.Account.Length is < 5 or > 20 ? 3
            : !Regex.IsMatch(req.Account, "^[A-Za-z0-9@]+$") ? 2
            : name.Length is < 1 or > 20 ? 6
            : !Regex.IsMatch(req.Password ?? "", "^[A-Za-z0-9]{7,19}$") ? 10
            : req.Password != req.ConfirmPassword ? 12
            : state.Accounts.ContainsKey(req.Account) ? 8
            : 0;
        if (code != 0) return new Cpb_LoginResp { Result = code };

        // The SMS went either to the account itself (a phone number) or to the phone the register
        // SMS was asked for with this password and name. Codes are used up only once all checks pass.
        var phone = "";
        if (state.RequireSms)
        {
            phone = state.HasSms(req.Account, req.Vertifycode) ? req.Account
                : _registerSms.FirstOrDefault(p => p.Value == (req.Password, req.Name) && state.HasSms(p.Key, req.Vertifycode)).Key;
            if (string.IsNullOrEmpty(phone)) return new Cpb_LoginResp { Result = 44 };
            if (state.FindByPhone(phone) is not null) return new Cpb_LoginResp { Result = 52 };
        }

        var registerCode = req.RegisterCode ?? "";
        if (state.RequireRegisterCode && !state.RegisterCodes.Contains(registerCode))
            return new Cpb_LoginResp { Result = _usedRegisterCodes.Contains(registerCode) ? 75 : 74 };

        var wxId = "";
        if (state.RequireWx || !string.IsNullOrEmpty(req.WxToken))
        {
            var wxCode = WxPoll(req.WxToken);
            if (wxCode != 0) return new Cpb_LoginResp { Result = wxCode };
            wxId = state.WxTickets[req.WxToken].ScannedWxId!;
            if (state.Accounts.Values.Any(a => a.WxId == wxId)) return new Cpb_LoginResp { Result = 81 };
            state.WxTickets.Remove(req.WxToken);
        }

        if (state.RequireSms)
        {
            state.TakeSms(phone, req.Vertifycode);
            _registerSms.Remove(phone);
        }
        if (state.RequireRegisterCode)
        {
            state.RegisterCodes.Remove(registerCode);
            _usedRegisterCodes.Add(registerCode);
        }

        var account = state.CreateAccount(req.Account, req.Password ?? "", name);
        account.Phone = phone;
        account.WxId = wxId;
        account.VerifiedDevices.Add(req.DeviceID ?? "");
        state.Accounts[account.Account] = account;
        Console.WriteLine($"[stub] registered {account.Account} phone={phone}");
        return SignedIn(account, req);
    }

    private readonly Dictionary<string, (string Password, string Name)> _registerSms = new(StringComparer.Ordinal);
    private readonly HashSet<string> _usedRegisterCodes = new(StringComparer.OrdinalIgnoreCase);

    private Cpb_LoginResp SignedIn(StubAccount account, Cpb_LoginReq req) => new()
    {
        Result = 0,
        Account = account.Account,
        Name = account.Name,
        DisplayId = account.DisplayId,
        NeedNppa = account.RealName.Length == 0 ? 1 : 0,
        Token = state.IssueToken(account.Account, req.DeviceID ?? ""),
        Phone = account.Phone,
        // A new device must confirm the bound phone first.
        ISVerify = account.Phone.Length == 0 || account.VerifiedDevices.Contains(req.DeviceID ?? "") ? 1 : 0,
        ISMsg = state.RequireSms ? 1 : 0,
        ISWx = state.RequireWx ? 1 : 0,
        Language = req.Language,
        CreateTime = account.CreateTime,
    };

    /// <summary>
    /// The stored token is both the access token and what refreshes it, as the launcher keeps one;
    /// an expired one may still be refreshed, and the old one is dropped.
    /// </summary>
    private (int, IMessage?) Refresh(Cpb_RefreshTokenReq req)
    {
        if (!state.Tokens.Remove(req.RefreshToken ?? "", out var old) || !state.Accounts.ContainsKey(old.Account))
            return (499, null);
        return (200, new Cpb_RefreshTokenResp { Result = 0, AccessToken = state.IssueToken(old.Account, old.DeviceId) });
    }

    /// <summary>
    /// Type 1 with IsBinding 0 is the register SMS, type 2 the forgot-password SMS (to a bound
    /// phone), type 1 with IsBinding 1 goes to a new phone to bind.
    /// </summary>
    private GM_Phone_SendMsgResp SendSms(GM_Phone_SendMsgReq req)
    {
        var phone = (req.Phone ?? "").Trim();
        var code = PhoneError(phone);
        if (code == 0)
        {
            var owner = state.FindByPhone(phone);
            if (req.SendMsgType == 2) code = owner is null ? 50 : 0;
            else code = owner is null ? 0 : 52;
        }
        if (code != 0) return new GM_Phone_SendMsgResp { Result = code };

        if (req.SendMsgType == 1 && req.IsBinding == 0)
            _registerSms[phone] = (req.Password, req.Name);
        state.SendSms(phone);
        return new GM_Phone_SendMsgResp { Result = 0 };
    }

    private static int PhoneError(string phone) =>
        phone.Length != 11 ? 46 : Regex.IsMatch(phone, @"^1[3-9]\d{9}$") ? 0 : 45;

    private GM_Phone_SendMsgResp SendToOwnPhone(StubAccount account)
    {
        if (account.Phone.Length == 0) return new GM_Phone_SendMsgResp { Result = 50 };
        state.SendSms(account.Phone);
        return new GM_Phone_SendMsgResp { Result = 0 };
    }

    private Cpb_ForgetThePasswordResp ForgetPassword(Cpb_ForgetThePasswordReq req)
    {
        // The account is named by its account name or by its bound phone.
        var account = state.Accounts.TryGetValue(req.Account ?? "", out var byName) ? byName : state.FindByPhone(req.Account ?? "");
        var code = account is null ? 13
            : !Regex.IsMatch(req.Password ?? "", "^[A-Za-z0-9]{7,19}$") ? 10
            : req.Password != req.ConfirmPassword ? 12
            : !state.TakeSms(account.Phone, req.Vertifycode) ? 44
            : 0;
        if (code != 0) return new Cpb_ForgetThePasswordResp { Result = code };
        account!.Password = req.Password!;
        return new Cpb_ForgetThePasswordResp { Result = 0, Account = account.Account };
    }

    /// <summary>A verified device gets a fresh token in Params[0].</summary>
    private Cpb_Common Verify(StubAccount account, StubState.IssuedToken issued, Cpb_MsgVertifycodeReq req)
    {
        if (account.Phone.Length == 0) return new Cpb_Common { Result = 50 };
        if (!state.TakeSms(account.Phone, req.Vertifycode)) return new Cpb_Common { Result = 44 };
        account.VerifiedDevices.Add(issued.DeviceId);
        return new Cpb_Common { Result = 0, Params = { state.IssueToken(account.Account, issued.DeviceId) } };
    }

    /// <summary>Only the code is sent: the phone is the unbound one it was sent to.</summary>
    private Cpb_BindingPhoneResp Bind(StubAccount account, Cpb_MsgVertifycodeReq req)
    {
        if (account.Phone.Length > 0) return new Cpb_BindingPhoneResp { Result = 53 };
        var phone = state.SmsCodes.FirstOrDefault(p => p.Value == req.Vertifycode?.Trim() && state.FindByPhone(p.Key) is null).Key;
        if (phone is null || !state.TakeSms(phone, req.Vertifycode)) return new Cpb_BindingPhoneResp { Result = 44 };
        account.Phone = phone;
        return new Cpb_BindingPhoneResp { Result = 0, Phone = phone };
    }

    private GM_Phone_SendMsgResp ChangePhone(StubAccount account, Cpb_ChangeBindingPhoneReq req)
    {
        var code = account.RealName.Length == 0 || account.RealName != req.RealName
                   || !string.Equals(account.RealIdCard, req.RealIdCard, StringComparison.OrdinalIgnoreCase) ? 48
            : PhoneError(req.NewPhone) is var phoneError and not 0 ? phoneError
            : state.FindByPhone(req.NewPhone) is not null ? 52
            : !state.TakeSms(req.NewPhone, req.Vertifycode) ? 44
            : 0;
        if (code == 0) account.Phone = req.NewPhone;
        return new GM_Phone_SendMsgResp { Result = code };
    }

    /// <summary>Closing an account removes it and every token it holds.</summary>
    private Cpb_Common Cancel(StubAccount account, Cpb_MsgVertifycodeReq req)
    {
        if (account.Phone.Length == 0) return new Cpb_Common { Result = 50 };
        if (!state.TakeSms(account.Phone, req.Vertifycode)) return new Cpb_Common { Result = 44 };
        state.Accounts.TryRemove(account.Account, out _);
        foreach (var t in state.Tokens.Where(t => t.Value.Account == account.Account).ToList()) state.Tokens.Remove(t.Key);
        Console.WriteLine($"[stub] cancelled {account.Account}");
        return new Cpb_Common { Result = 0 };
    }

    private Cpb_RealNameAnnunciateResp RealName(StubAccount account, Cpb_RealNameAnnunciateReq req)
    {
        var name = req.RealName ?? "";
        var id = req.RealIdCard ?? "";
        var code = account.RealName.Length > 0 ? 30
            : !Regex.IsMatch(name, @"^[\u4e00-\u9fa5·]+$") ? 27
            : name.Length is < 2 or > 10 ? 28
            : id.Length != 18 ? 29
            : !Regex.IsMatch(id, @"^\d{17}[\dXx]$") ? 41
            : state.Accounts.Values.Any(a => string.Equals(a.RealIdCard, id, StringComparison.OrdinalIgnoreCase)) ? 47
            : 0;
        if (code == 0) (account.RealName, account.RealIdCard) = (name, id);
        return new Cpb_RealNameAnnunciateResp { Result = code };
    }

    /// <summary>Announcements of an FID are the JSON file Annunciate/{FID}.json of the storage folder.</summary>
    private Cpb_AnnunciateList Announcements(Cpb_GetAnnunciate req)
    {
        var path = Path.Combine(storageDir, "Annunciate", $"{req.FID}.json");
        return File.Exists(path) ? JsonParser.Default.Parse<Cpb_AnnunciateList>(File.ReadAllText(path)) : new Cpb_AnnunciateList();
    }

    /// <summary>The ticket's AuthURL is this stand-in's scan page; opening it marks the ticket scanned.</summary>
    private Cpb_WxPCTicketResp WxTicket(Cpb_WxPCTicketReq req)
    {
        var ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        state.WxTickets[ticket] = new StubState.WxTicket { Purpose = req.Purpose };
        return new Cpb_WxPCTicketResp { Result = 0, Token = ticket, AuthURL = $"{baseUrl()}/wx/scan?ticket={ticket}" };
    }

    internal bool MarkScanned(string ticket, string? wxId)
    {
        lock (state.Gate)
        {
            if (!state.WxTickets.TryGetValue(ticket, out var t) || DateTimeOffset.UtcNow - t.IssuedAt > WxTicketLifetime) return false;
            t.ScannedWxId = string.IsNullOrWhiteSpace(wxId) ? state.DefaultWxId : wxId.Trim();
            return true;
        }
    }

    /// <summary>
    /// 82 while waiting for the scan, 83 for an unknown or stale ticket; once scanned 0, or 81 when
    /// a register ticket's WeChat already has an account, 13 when a login ticket's has none
    /// (purpose 1 = register, 2 = login).
    /// </summary>
    private int WxPoll(string? ticket)
    {
        if (!state.WxTickets.TryGetValue(ticket ?? "", out var t) || DateTimeOffset.UtcNow - t.IssuedAt > WxTicketLifetime) return 83;
        if (t.ScannedWxId is null) return 82;
        var registered = state.Accounts.Values.Any(a => a.WxId == t.ScannedWxId);
        return t.Purpose == 1 && registered ? 81 : t.Purpose == 2 && !registered ? 13 : 0;
    }

    /// <summary>The WeChat identity of a scanned ticket, used up; else null with the poll code.</summary>
    private string? TakeScannedWxId(string? ticket, out int code)
    {
        code = WxPoll(ticket);
        if (code != 0) return null;
        state.WxTickets.Remove(ticket!, out var t);
        return t!.ScannedWxId;
    }

    private Empty Report(Cpb_ClientReportReq req)
    {
        foreach (var item in req.Items)
        {
            state.ClientReports.Enqueue(item);
            Console.WriteLine($"[stub] report type={item.Type} count={item.Count} {item.StringData1}: {item.StringData2}");
        }
        return new Empty();
    }
}
