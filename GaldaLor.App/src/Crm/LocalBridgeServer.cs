/*
 * Runs a WebSocket endpoint on the loopback address that passes each text message from a connected
 * client to CrmChannelManager and writes the replies back on the same socket. TryStart binds the
 * first free port in a small range and builds the server, whose constructor starts accepting
 * connections at once. Each connection runs on its own task: it rejects non-WebSocket requests,
 * assembles frames into whole text messages, parses them with WsProtocol and hands them to the
 * manager together with a send callback. One CancellationTokenSource ties all loops and sends to
 * Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GaldaLor.Core.Crm;

namespace GaldaLor.App.Crm;

/// <summary>
/// Yerel WebSocket köprüsü — tarayıcıdaki asistan bu porta bağlanır.
/// </summary>
public sealed class LocalBridgeServer : IDisposable
{
    /// <summary>Başlangıç portundan itibaren 3 porta kadar denenir.</summary>
    private const int PortAttempts = 3;

    private readonly HttpListener _listener;
    private readonly CrmChannelManager _manager;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    public int Port { get; }

    private LocalBridgeServer(HttpListener listener, int port, CrmChannelManager manager)
    {
        _listener = listener;
        Port = port;
        _manager = manager;
        // The accept loop starts here as a background task, so the server is already live when
        // TryStart returns it.
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Belirlenen port + sonraki 2 portu dener; hiçbiri açılmazsa null.</summary>
    public static LocalBridgeServer? TryStart(CrmChannelManager manager)
    {
        // A LocalPort of zero or less falls back to 24725, so ports 24725, 24726 and 24727 are
        // tried in that order.
        var start = App.Config.Crm.LocalPort > 0 ? App.Config.Crm.LocalPort : 24725;
        for (var i = 0; i < PortAttempts; i++)
        {
            var port = start + i;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch
            {
                // A listener that failed to start is closed before the next port is tried.
                listener.Close();
                continue;
            }
            manager.Log($"yerel köprü dinliyor: 127.0.0.1:{port}");
            return new LocalBridgeServer(listener, port, manager);
        }
        manager.Log($"yerel köprü başlatılamadı: {start}-{start + PortAttempts - 1} portları dolu.");
        return null;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // This throws once Dispose stops the listener. The cancellation check below tells
                // shutdown apart from a one-off failure, which is simply retried.
                context = await _listener.GetContextAsync();
            }
            catch
            {
                if (_cts.IsCancellationRequested)
                    break;
                continue;
            }
            // Each client runs on its own task, so a slow connection does not hold up accepting
            // the next one.
            _ = Task.Run(() => HandleClientAsync(context));
        }
    }

    private async Task HandleClientAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 426;   // Upgrade Required
            context.Response.Close();
            return;
        }

        // The origin is reduced once per connection and passed to the manager with every message.
        var fromOrigin = NormalizeOrigin(context.Request.Headers["Origin"]);

        WebSocket socket;
        try
        {
            var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
            socket = wsContext.WebSocket;
        }
        catch (Exception ex)
        {
            _manager.Log($"köprü el sıkışması başarısız: {ex.Message}");
            return;
        }

        // The manager may call Send while this loop is sending its own reply. The semaphore keeps
        // at most one SendAsync in flight on the socket.
        var sendLock = new SemaphoreSlim(1, 1);
        try
        {
            var buffer = new byte[8 * 1024];
            while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var text = await ReceiveTextAsync(socket, buffer);
                if (text == null)
                    break;

                // A message that fails to parse gets a BadRequest error reply, and the connection
                // stays open for the next message.
                var envelope = WsProtocol.TryParse(text, out var error);
                if (envelope == null)
                {
                    await Send(WsProtocol.Create(WsTypes.Error, new ErrorData(null, WsErrorCodes.BadRequest, "Mesaj çözümlenemedi: " + error)));
                    continue;
                }

                // The manager receives Send so it can push messages later. Its direct response, if
                // any, is sent right away.
                var response = await _manager.HandleLocalMessageAsync(fromOrigin, envelope, Send);
                if (response != null)
                    await Send(response);
            }

            // The client started the close, so this completes the closing handshake. Cancellation
            // and socket errors below end the connection without a log entry.
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        catch (Exception ex)
        {
            _manager.Log($"köprü bağlantı hatası: {ex}");
        }
        finally
        {
            socket.Dispose();
        }

        async Task Send(WsEnvelope envelope)
        {
            var bytes = Encoding.UTF8.GetBytes(WsProtocol.Serialize(envelope));
            await sendLock.WaitAsync(_cts.Token);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
            }
            finally
            {
                sendLock.Release();
            }
        }
    }

    /// <summary>Tam text mesajı biriktirir; binary gelirse bağlantı kapatılır.</summary>
    private async Task<string?> ReceiveTextAsync(WebSocket socket, byte[] buffer)
    {
        // Frames are appended until EndOfMessage. A null return means close, a non-text frame or
        // an oversized message, and it ends the caller's loop.
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            if (result.MessageType != WebSocketMessageType.Text)
            {
                await socket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "yalniz text", CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (message.Length > WsProtocol.MaxMessageBytes)   // asistan mesajları küçük; büyük gövde = sorun
            {
                // The size check runs after each 8 KB chunk, so a message can pass the limit by up
                // to one chunk before the socket is closed.
                await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "", CancellationToken.None);
                return null;
            }
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private static string? NormalizeOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
            return null;
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant()
            : null;
    }

    public void Dispose()
    {
        // Cancelling first makes the accept loop treat the exception from Stop as shutdown. Errors
        // from stopping are ignored.
        _cts.Cancel();
        try
        {
            _listener.Stop();
            _listener.Close();
        }
        catch
        {
        }
    }
}
