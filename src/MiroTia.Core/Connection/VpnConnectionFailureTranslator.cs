using System.ComponentModel;
using System.Net.Sockets;

namespace MiroTia.Core.Connection;

public sealed record VpnConnectionFailure(string Message);

/// <summary>
/// Turns a connect failure into a short reason the user can read.
/// </summary>
public static class VpnConnectionFailureTranslator
{
    /// <summary>
    /// Arms are tried top to bottom, and anything unmatched shows its own Message. Native error 5
    /// is the Win32 access-denied code. Every FileNotFoundException, not only a missing library,
    /// gets the reinstall text.
    /// </summary>
    public static VpnConnectionFailure Translate(Exception exception) => new(exception switch
    {
        FormatException => "Профиль VPN повреждён или заполнен неверно.",
        TimeoutException => "Сервер VPN не ответил вовремя.",
        UnauthorizedAccessException or Win32Exception { NativeErrorCode: 5 } => "Недостаточно прав для запуска VPN. Запусти приложение от имени администратора.",
        DllNotFoundException or FileNotFoundException => "Не найдены компоненты VPN-туннеля. Переустанови приложение.",
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => "Сервер VPN отклонил подключение.",
        _ => exception.Message
    });
}
