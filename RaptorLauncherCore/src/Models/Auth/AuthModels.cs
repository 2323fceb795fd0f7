/*
 * Plain data classes for the account flows. Request types carry user input for login,
 * registration, password reset and phone binding, result types carry outcomes, and AuthSession
 * holds the signed-in state. The classes hold no logic and make no calls to one another;
 * AuthResult is the only one that nests another type, an optional AuthSession. Request types mark
 * their essential fields required, so an object initializer must set them, while optional string
 * fields default to empty rather than null.
 */
using System;

namespace Raptor.Launcher.Core.Models.Auth;

/// <summary>
/// Every property has a public setter, so a serializer or caller can fill it in piece by piece;
/// each string starts empty, not null.
/// </summary>
public sealed class AuthSession
{
    public string Token { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayId { get; set; } = "";
    public string Phone { get; set; } = "";
    public int NeedNppa { get; set; }
    public string Setting { get; set; } = "";
    /// <summary>
    /// ISVerify defaults to 1, while the other int flags default to 0, so a session built without
    /// setting it reads as 1.
    /// </summary>
    public int ISVerify { get; set; } = 1;
    public int ISMsg { get; set; }
    public int ISWx { get; set; }
    public string CreateTime { get; set; } = "";
    public int Language { get; set; }
    /// <summary>
    /// SavedAt is stamped with the UTC time at construction unless a setter or deserializer
    /// overwrites it.
    /// </summary>
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RegisterPolicy
{
    public bool RequiresSms { get; init; }
    public bool RequiresRegisterCode { get; init; }
    public bool RequiresWx { get; init; }
}

public sealed class LoginRequest
{
    public required string Account { get; init; }
    public required string Password { get; init; }
    public bool RememberAccount { get; init; }
}

public sealed class RegisterRequest
{
    public required string Account { get; init; }
    public required string Password { get; init; }
    public required string ConfirmPassword { get; init; }
    public string Name { get; init; } = "";
    public string VerifyCode { get; init; } = "";
    public string RegisterCode { get; init; } = "";
    public string WxToken { get; init; } = "";
}

public sealed class ForgotPasswordRequest
{
    public required string Account { get; init; }
    public required string VerifyCode { get; init; }
    public required string Password { get; init; }
    public required string ConfirmPassword { get; init; }
    public int DataType { get; init; }
}

public sealed class BindPhoneRequest
{
    public required string Phone { get; init; }
    public required string VerifyCode { get; init; }
}

public sealed class ChangeBindingPhoneRequest
{
    public required string NewPhone { get; init; }
    public required string VerifyCode { get; init; }
    public required string RealName { get; init; }
    public required string RealIdCard { get; init; }
}

public sealed class WxAuthSession
{
    public string Token { get; init; } = "";
    public string AuthUrl { get; init; } = "";
}

public sealed class AuthResult
{
    public bool Success { get; init; }
    public int ResultCode { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Session is nullable, and nothing here ties it to Success, so callers must null-check it even
    /// on success.
    /// </summary>
    public AuthSession? Session { get; init; }
    public string AccessToken { get; init; } = "";
    public string Phone { get; init; } = "";
}

public sealed class WxPollResult
{
    public int ResultCode { get; init; }
    public int AuthStatus { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// The four Is* flags are independent booleans; this class does not keep them mutually
    /// exclusive.
    /// </summary>
    public bool IsPending { get; init; }
    public bool IsSuccess { get; init; }
    public bool IsAlreadyRegistered { get; init; }
    public bool IsNotRegistered { get; init; }
}
