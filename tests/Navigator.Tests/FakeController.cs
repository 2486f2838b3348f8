/*
 * Plays the controller side of the TCP link in tests. It connects to the server, announces itself
 * with a C9 status frame, then a background loop buffers incoming bytes, cuts them into
 * checksummed frames and answers each one. Tests steer it through its properties: Status is
 * re-sent on every FC poll, AnswerCommands turns off acknowledgements, Received collects A9
 * commands, and Flash keeps what boot-mode writes stored.
 */
using System.Net.Sockets;
using Navigator_Server_v._1._0;
using Navigator_Server_v._1._0.Bootloader;

namespace Navigator.Tests;

/// <summary>
/// A small fake wash controller 0xA0 on a real loopback socket: sends its C9 status as the sync,
/// answers polls, records and acknowledges UART commands, and in boot mode keeps a flash image.
/// </summary>
public sealed class FakeController : IDisposable
{
    private static readonly int[] FrameLengths = { 5, 6, 7, 8, 9, 22, 30, 41 };
    private readonly TcpClient _client = new();
    private readonly NetworkStream _stream;
    private bool _boot;

    public byte[] Status { get; set; }
    public bool AnswerCommands { get; set; } = true;
    public byte[] Config { get; } = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
    public List<byte[]> Received { get; } = new();
    public Dictionary<uint, byte> Flash { get; } = new();

    public FakeController(int port, byte[] status)
    {
        Status = status;
        _client.Connect("127.0.0.1", port);
        _stream = _client.GetStream();
        Send(FcFrame(0xC9, Status));
        _ = Task.Run(Loop);
    }

    /// <summary> C9 data: A0, 5 light bytes (2 bits a light), DIP records, posts, type, inputs, one byte. </summary>
    public static byte[] StatusData(byte[] lights, byte[][] dips, byte posts, byte washType, ushort inputs)
    {
        var data = new List<byte> { 0xA0 };
        var packed = new byte[5];
        for (int i = 0; i < lights.Length; i++)
            packed[i / 4] |= (byte)(lights[i] << (6 - (i % 4) * 2));
        data.AddRange(packed);
        data.Add((byte)dips.Length);
        foreach (var d in dips) data.AddRange(d);
        // Inputs are written low byte first, so 0x8001 becomes 0x01, 0x80.
        data.AddRange(new byte[] { posts, washType, (byte)inputs, (byte)(inputs >> 8), 0 });
        return data.ToArray();
    }

    /// <summary>
    /// The frame is FC, then FF A0 A0 cmd, a big-endian 16-bit data length, the data, and a CRC
    /// over every byte after the FC.
    /// </summary>
    private static byte[] FcFrame(byte cmd, byte[] data) =>
        new byte[] { 0xFC }.Concat(EvtadorBootProtocol.AppendCrc(new byte[] { 0xFF, 0xA0, 0xA0, cmd, (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray())).ToArray();

    private void Send(byte[] frame)
    {
        // Write errors after the socket closes are swallowed, so a late reply cannot fault the
        // reading loop.
        try { _stream.Write(frame); } catch (IOException) { } catch (ObjectDisposedException) { }
    }

    private async Task Loop()
    {
        var acc = new List<byte>();
        var buf = new byte[4096];
        try
        {
            int n;
            while ((n = await _stream.ReadAsync(buf)) > 0)
            {
                acc.AddRange(buf.Take(n));
                while (TryTakeFrame(acc, out var frame))
                    Handle(frame);
            }
        }
        catch (Exception) { /* closed */ }
    }

    /// <summary> The earliest FF/FC frame of a known length whose CRC checks. </summary>
    private static bool TryTakeFrame(List<byte> acc, out byte[] frame)
    {
        for (int i = 0; i < acc.Count; i++)
        {
            if (acc[i] != 0xFF && acc[i] != 0xFC) continue;
            foreach (int len in FrameLengths)
            {
                // The lengths ascend, so once one runs past the buffered bytes the longer ones
                // would too, and the scan moves on to the next start byte.
                if (i + len > acc.Count) break;
                var f = acc.GetRange(i, len).ToArray();
                int from = f[0] == 0xFC ? 1 : 0;
                // An FC frame's checksum skips its leading FC byte, as FcFrame builds it, and the
                // last two bytes must equal the checksum bytes in order.
                var crc = Crc16Modbus.ComputeChecksumBytes(f, from, len - 2 - from);
                if (f[^2] != crc[0] || f[^1] != crc[1]) continue;
                // Removes the frame and any unmatched bytes before it. When nothing matches,
                // nothing is removed and the loop waits for more data.
                acc.RemoveRange(0, i + len);
                frame = f;
                return true;
            }
        }
        frame = Array.Empty<byte>();
        return false;
    }

    private void Handle(byte[] f)
    {
        // Any FC frame counts as a poll and is answered with the current Status, so a test changes
        // what the server sees by assigning Status.
        if (f[0] == 0xFC) { Send(FcFrame(0xC9, Status)); return; }
        if (f[1] != 0xA0) return;
        if (!_boot && f[2] == 0xA9)
        {
            lock (Received) Received.Add(f);
            // CD switches to boot mode without a reply. C2 gets Config back. Any other command is
            // acknowledged with its own code unless AnswerCommands is false.
            if (f[3] == 0xCD) _boot = true;
            else if (f[3] == 0xC2) Send(FcFrame(0xC2, Config));
            else if (AnswerCommands) Send(EvtadorBootProtocol.AppendCrc(new byte[] { 0xFF, 0xCB, 0xA0, 0x00, f[3] }));
            return;
        }
        if (!_boot) return;
        // Boot frames of eight bytes or more carry a 24-bit big-endian address in bytes 3 to 5;
        // shorter frames use address 0.
        uint addr = f.Length >= 8 ? (uint)((f[3] << 16) | (f[4] << 8) | f[5]) : 0;
        switch (f[2])
        {
            case 0xB0: Send(EvtadorBootProtocol.AppendCrc(new byte[] { 0xFF, 0xA0, 0xB0, 0x42, 0x53, 0x52, 0x32, 1, 0, 128 })); break;
            case 0xB5:
                // Writes 32 bytes at addr + index × 32, which makes a 41-byte frame: FF A0 B5,
                // three address bytes, the index, the data and the CRC.
                for (int k = 0; k < 32; k++) Flash[addr + f[6] * 32u + (uint)k] = f[7 + k];
                Send(new byte[] { 0xFF, 0xD1, 0xFD });
                break;
            case 0xB2:
                // Reads 256 bytes from addr; any byte never written reads as 0xFF.
                var page = new byte[] { 0xFF, 0xA0, 0xB2 }.Concat(Enumerable.Range(0, 256).Select(k => Flash.GetValueOrDefault(addr + (uint)k, (byte)0xFF))).ToArray();
                Send(EvtadorBootProtocol.AppendCrc(page));
                break;
            case 0xB3: _boot = false; Send(new byte[] { 0xFF, 0xD1, 0xFD }); break;
        }
    }

    public void Dispose() => _client.Close();
}
