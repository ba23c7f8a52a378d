using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using App.Service.Abstract;
using Microsoft.AspNetCore.Http;

namespace App.Service.Proxy;

public class WebSocketService : WebSocketServiceBase
{
    private static readonly ConcurrentDictionary<WebSocket, object> Connections = new();

    public async Task Accept(HttpContext context)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var sendLock = new object();
        Connections[socket] = sendLock;
        try
        {
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        finally
        {
            Connections.TryRemove(socket, out _);
        }
    }

    public static void EmitApplicationUnavailable(string? groupName, string? appName, string address)
    {
        var message = new WebSocketService().Serialize(new
        {
            Type = "applicationUnavailable",
            GroupName = groupName,
            AppName = appName,
            Address = address
        });
        var bytes = Encoding.UTF8.GetBytes(message);

        foreach (var (socket, sendLock) in Connections)
        {
            lock (sendLock)
            {
                socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
        }
    }
}
