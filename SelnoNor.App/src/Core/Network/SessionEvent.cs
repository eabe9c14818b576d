namespace SelnoNor.App.Core.Network;

/// <summary>
/// Signals the reason the user has to sign in again.
/// </summary>
public enum SessionEvent
{
    /// <summary>Сессия истекла — нужно принудительно выйти.</summary>
    SessionExpired,
    /// <summary>Нужно требовать вход заново.</summary>
    LoginRequired
}
