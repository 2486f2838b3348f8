/*
 * Sends bootloader frames over a NetworkStream and collects the replies, logging each direction as
 * spaced hex. TransactAsync is the usual path: it discards any bytes already waiting, then writes
 * and flushes the frame. It reads the reply until the timeout, the buffer limit, a closed stream,
 * or a quiet gap once enough bytes have arrived.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Navigator_Server_v._1._0.Bootloader;

/// <summary>
/// Обмен с картой EVTADOR_Boot: TCP или TX/RX строки Ethernet-контроллера мойки.
/// </summary>
public sealed class NetworkStreamBootLink
{
    private readonly NetworkStream _stream;
    private readonly Action<string>? _log;

    public NetworkStreamBootLink(NetworkStream stream, Action<string>? log = null)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _log = log;
    }

    public async Task SendAsync(byte[] data, CancellationToken ct = default)
    {
        await _stream.WriteAsync(data, ct).ConfigureAwait(false);
        await _stream.FlushAsync(ct).ConfigureAwait(false);
        _log?.Invoke("TX " + ToHex(data));
    }

    /// <param name="minBytes">
    /// 0 — без минимальной длины; >0 — дочитать ответ не короче minBytes.
    /// </param>
    public async Task<byte[]> ReceiveAsync(int maxBytes, int timeoutMs, CancellationToken ct = default, int minBytes = 0)
    {
        var buffer = new byte[maxBytes];
        int total = 0;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout only cancels the linked token. When it fires, the catch below swallows it
        // and returns the bytes read so far, possibly none, while cancellation from the caller's
        // token still propagates.
        cts.CancelAfter(timeoutMs);

        try
        {
            while (total < maxBytes)
            {
                int n = await _stream.ReadAsync(buffer.AsMemory(total, maxBytes - total), cts.Token)
                    .ConfigureAwait(false);
                if (n <= 0)
                    break;
                total += n;

                if (minBytes <= 0 || total >= minBytes)
                {
                    // Once the minimum length is reached, wait once for a short gap, longer when
                    // 64 or more bytes are expected, and stop if nothing more has arrived.
                    int settleMs = minBytes >= 64 ? 120 : 40;
                    if (!_stream.DataAvailable)
                        await Task.Delay(settleMs, cts.Token).ConfigureAwait(false);
                    if (!_stream.DataAvailable)
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        var outBuf = buffer.AsSpan(0, total).ToArray();
        if (outBuf.Length > 0)
            _log?.Invoke("RX " + ToHex(outBuf));
        return outBuf;
    }

    public async Task<byte[]> TransactAsync(
        byte[] tx,
        int maxRx,
        int timeoutMs,
        CancellationToken ct = default,
        int minBytes = 0)
    {
        // Draining first keeps a late reply to an earlier request from being read as the answer to
        // this one.
        await DrainAsync(ct).ConfigureAwait(false);
        await SendAsync(tx, ct).ConfigureAwait(false);
        return await ReceiveAsync(maxRx, timeoutMs, ct, minBytes).ConfigureAwait(false);
    }

    private async Task DrainAsync(CancellationToken ct)
    {
        if (!_stream.DataAvailable)
            return;
        var junk = new byte[4096];
        while (_stream.DataAvailable)
        {
            int n = await _stream.ReadAsync(junk, ct).ConfigureAwait(false);
            if (n <= 0)
                break;
        }
    }

    public static string ToHex(byte[] data)
    {
        // Produces uppercase byte pairs separated by spaces, e.g. FF 01 B0.
        var sb = new StringBuilder(data.Length * 3);
        foreach (byte b in data)
        {
            if (sb.Length > 0)
                sb.Append(' ');
            sb.Append(b.ToString("X2"));
        }

        return sb.ToString();
    }
}
