/*
 * Runs request and reply messaging over one WebSocket: CallAsync registers a completion under a
 * fresh id and sends, and the single receive loop started by ConnectAsync completes it from the
 * reply carrying that id. Messages with a method and no matching id go to EventReceived instead.
 * ConnectAsync must succeed before CallAsync is used, and when the loop ends for any reason it
 * aborts the socket and fails every pending call.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;

namespace IxneTor.App.Services;

internal sealed class CdpConnection : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Serializes sends, because a WebSocket allows only one send in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _lifetime = new();
    private int _sequence;
    public event Action<JsonElement>? EventReceived;
    public bool IsOpen => _socket.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri endpoint, CancellationToken token)
    {
        // Connecting gives up after three seconds, or earlier when the caller or Dispose cancels.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        handshake.CancelAfter(TimeSpan.FromSeconds(3));
        await _socket.ConnectAsync(endpoint, handshake.Token);
        _ = PumpAsync();
    }

    public async Task<JsonElement> CallAsync(string method, object? parameters, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        int id = Interlocked.Increment(ref _sequence);
        // Asynchronous continuations keep the caller's code from running on the receive loop's
        // thread and stalling it.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so that a fast reply already finds its waiter.
        _pending[id] = completion;
        try
        {
            // The @params member is written as "params"; null parameters are written as a null
            // value.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters });
            await _send.WaitAsync(deadline.Token);
            try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, deadline.Token); }
            finally { _send.Release(); }
            // One five-second deadline covers waiting for the send lock, the send itself and the
            // reply.
            return await completion.Task.WaitAsync(deadline.Token);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task PumpAsync()
    {
        try
        {
            byte[] buffer = new byte[16 * 1024];
            while (!_lifetime.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                ValueWebSocketReceiveResult receipt;
                do
                {
                    receipt = await _socket.ReceiveAsync(buffer.AsMemory(), _lifetime.Token);
                    // A binary or close frame ends the loop.
                    if (receipt.MessageType != WebSocketMessageType.Text) return;
                    message.Write(buffer, 0, receipt.Count);
                    // A message may reach 512 KiB; one more byte fails the loop.
                    if (message.Length > 512 * 1024)
                        throw new InvalidDataException("CDP message exceeds bound");
                } while (!receipt.EndOfMessage);
                using var document = JsonDocument.Parse(message.ToArray());
                var root = document.RootElement;
                if (root.TryGetProperty("id", out var idProperty) && _pending.TryGetValue(idProperty.GetInt32(), out var waiter))
                {
                    // Error replies fail the call without passing on their details; results are
                    // cloned because the document is disposed after each message.
                    if (root.TryGetProperty("error", out _)) waiter.TrySetException(new InvalidDataException("CDP command rejected"));
                    else waiter.TrySetResult(root.GetProperty("result").Clone());
                }
                else if (root.TryGetProperty("method", out _))
                    EventReceived?.Invoke(root.Clone());
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
        finally
        {
            _socket.Abort();
            foreach (var waiter in _pending.Values)
                waiter.TrySetException(new IOException("CDP disconnected"));
        }
    }

    public void Dispose()
    {
        // Cancelling the lifetime stops the receive loop, which then fails pending calls, and
        // cancels the deadlines of in-flight calls.
        _lifetime.Cancel();
        _socket.Abort();
        _socket.Dispose();
    }
}
