/*
 * Maps exceptions to short Russian messages for display. An ApiException keeps its server-derived
 * text, any HttpRequestException reads as no connection, a TaskCanceledException as a timeout and
 * a JsonException as a bad response.
 */
using System.Net.Http;

namespace SelnoNor.App.Core.Network;

/// <summary>
/// Преобразование сетевых/API исключений в человекочитаемые сообщения на русском.
/// </summary>
public static class ErrorParser
{
    public static string Message(Exception exception) => exception switch
    {
        ApiException ex => ex.Message,
        HttpRequestException { InnerException: System.Net.Sockets.SocketException }
            => "Нет соединения с сервером",
        HttpRequestException => "Нет соединения с сервером",
        TaskCanceledException => "Таймаут соединения",
        System.Text.Json.JsonException => "Некорректный ответ сервера",
        _ => exception.Message
    };
}
