/*
 * Exception that carries a CgiSessionInvalidReason with its message, so catch sites can branch on
 * the reason instead of parsing text.
 */
using System;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// token / credential 已不可用时抛出。
/// </summary>
public sealed class CgiSessionInvalidatedException : Exception
{
    public CgiSessionInvalidReason Reason { get; }

    public CgiSessionInvalidatedException(CgiSessionInvalidReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }
}
