// STAND-IN: this program stands in for the car-wash controller (a device that this machine lacks).
// It connects to the server's TCP port as controller 0xA0, sends a C9 status as its sync, answers
// the server's polls and UART commands from its own state, and in boot mode keeps a flash image
// that the server's bootloader writes and reads back. It is not part of the server.
//
// Start: dotnet run --project stubs/ControllerStub -- [host] [port]   (default 127.0.0.1 22029)
// Stdin: light N green|red|cross|off · occupy A · free A · input N · disconnect · flash · state
using System.Net.Sockets;
using System.Text;
using Navigator_Server_v._1._0;
using Navigator_Server_v._1._0.Bootloader;

var host = args.Length > 0 ? args[0] : "127.0.0.1";
var port = args.Length > 1 ? int.Parse(args[1]) : 22029;
var controller = new StubController(host, port);
_ = Task.Run(controller.ReadConsoleCommands);
await controller.RunAsync();

/// <summary> One DIP board: two loops with their addresses, settings and measurements. </summary>
sealed class Dip
{
    public byte[] Record = new byte[25];
    public bool[] Occupied = new bool[2];
    public ushort[] Measure = { 1000, 1000 };
    public ushort[] Zero = { 990, 990 };
}

sealed class StubController
{
    private const byte Address = 0xA0;
    private const int PageSize = 256;
    private const byte McuId = 128; // ATmega128
    private const byte BootVersion = 1;

    private readonly string _host;
    private readonly int _port;
    private readonly object _lock = new();
    private readonly byte[] _lights = new byte[20]; // 0 none, 1 red, 2 green, 3 cross
    private readonly List<Dip> _dips = new();
    private readonly bool[] _relays = new bool[20];
    private readonly Dictionary<byte, (byte, byte)> _tabloRows = new();
    private readonly byte[] _config = new byte[24];
    private readonly byte[] _flash = new byte[128 * 1024];
    private byte _posts = 4;
    private byte _washType = 2;
    private ushort _inputs;
    private bool _bootMode;
    private NetworkStream? _stream;
    private TcpClient? _client;

    public StubController(string host, int port)
    {
        _host = host;
        _port = port;
        Array.Fill(_flash, (byte)0xFF);
        _config[2] = _posts;
        for (int i = 0; i < _posts; i++)
        {
            _lights[i] = 2;
            var dip = new Dip();
            dip.Record[0] = (byte)(9 + i); // loop 1: before the gate of post i+1
            dip.Record[1] = (byte)(1 + i); // loop 2: inside post i+1
            dip.Record[2] = 1; dip.Record[3] = 30; dip.Record[7] = 1; dip.Record[8] = 30;
            _dips.Add(dip);
        }
    }

    public async Task RunAsync()
    {
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(_host, _port);
                _client = client;
                _stream = client.GetStream();
                _bootMode = false;
                Log($"connected to {_host}:{_port} as 0x{Address:X2}");
                Send(StatusFrame());
                await ReadLoop(_stream);
            }
            catch (Exception ex)
            {
                Log("link: " + ex.Message);
            }
            _stream = null;
            await Task.Delay(1000);
        }
    }

    private async Task ReadLoop(NetworkStream stream)
    {
        var acc = new List<byte>();
        var buf = new byte[4096];
        while (true)
        {
            int n = await stream.ReadAsync(buf);
            if (n <= 0)
            {
                Log("server closed the link");
                return;
            }
            acc.AddRange(buf.AsSpan(0, n).ToArray());
            while (acc.Count > 0)
            {
                int used = _bootMode ? ParseBoot(acc) : ParseApp(acc);
                if (used == 0) break;           // need more bytes
                acc.RemoveRange(0, used);
            }
        }
    }

    private static bool CrcOk(List<byte> acc, int len)
    {
        var frame = acc.GetRange(0, len).ToArray();
        var crc = Crc16Modbus.ComputeChecksumBytes(frame, 0, len - 2);
        return frame[len - 2] == crc[0] && frame[len - 1] == crc[1];
    }

    /// <summary> Returns bytes consumed; 0 = wait for more. </summary>
    private int ParseApp(List<byte> acc)
    {
        if (acc[0] == 0xFC)
        {
            if (acc.Count < 7) return 0;
            // FC FF A0 id C9 crc: CRC over the four bytes from FF
            var f = acc.GetRange(0, 7).ToArray();
            var crc = Crc16Modbus.ComputeChecksumBytes(f, 1, 4);
            if (f[1] != 0xFF || f[5] != crc[0] || f[6] != crc[1]) return 1;
            if (f[3] == Address && f[4] == 0xC9)
                Send(StatusFrame());
            return 7;
        }
        if (acc[0] != 0xFF) return 1;
        if (acc.Count < 4) return 0;
        if (acc[2] != 0xA9) return 1;
        byte cmd = acc[3];
        int[] lengths = cmd switch
        {
            0xC0 or 0xC4 or 0xC5 or 0xCF => new[] { 2 },
            0xC1 => new[] { 16 },
            0xC3 => new[] { 24 },
            0xCB => new[] { 3 },
            0xCE => new[] { 1, 0 },
            0xC2 or 0xC8 or 0xCC or 0xCD => new[] { 0 },
            _ => Array.Empty<int>()
        };
        if (lengths.Length == 0) return 1;
        foreach (int len in lengths)
        {
            int total = 4 + len + 2;
            if (acc.Count < total) continue;
            if (!CrcOk(acc, total)) continue;
            byte[] payload = acc.GetRange(4, len).ToArray();
            Log($"RX {Hex(acc.GetRange(0, total))}");
            if (acc[1] == Address)
                HandleUart(cmd, payload);
            return total;
        }
        return acc.Count < 4 + lengths.Max() + 2 ? 0 : 1;
    }

    private void HandleUart(byte cmd, byte[] p)
    {
        lock (_lock)
        {
            switch (cmd)
            {
                case 0xC0: // reset (zero) loop: DIP address, 3 = loop 1, 4 = loop 2
                    var d0 = _dips.FirstOrDefault(d => d.Record[0] == p[0]);
                    if (d0 != null)
                    {
                        int loop = p[1] == 4 ? 1 : 0;
                        d0.Zero[loop] = d0.Measure[loop];
                        Log($"C0: DIP {p[0]} loop {loop + 1} zero = {d0.Zero[loop]}");
                    }
                    break;
                case 0xC1: // loop settings of one DIP (16 bytes)
                    byte key = p[0] != 0 ? p[0] : p[15];
                    var d1 = _dips.FirstOrDefault(d => d.Record[0] == key);
                    if (d1 != null)
                    {
                        Array.Copy(p, 1, d1.Record, 2, 5);
                        Array.Copy(p, 7, d1.Record, 7, 5);
                        Log($"C1: DIP {key} sens1={d1.Record[2]} porog1={d1.Record[3]} sens2={d1.Record[7]} porog2={d1.Record[8]}");
                    }
                    break;
                case 0xC2:
                    Send(FcFrame(0xC2, _config));
                    Log("C2: config sent");
                    return;
                case 0xC3:
                    Array.Copy(p, _config, 24);
                    Log("C3: config = " + Hex(_config));
                    break;
                case 0xC4: // light: 1 = open (green), 2 = close (red)
                    if (p[0] >= 1 && p[0] <= 20)
                        _lights[p[0] - 1] = p[1] == 2 ? (byte)1 : (byte)2;
                    Log($"C4: light {p[0]} = {(p[1] == 2 ? "red" : "green")}");
                    break;
                case 0xC5:
                    if (p[0] >= 1 && p[0] <= 20)
                        _relays[p[0] - 1] = p[1] == 1;
                    Log($"C5: relay {p[0]} = {(p[1] == 1 ? "on" : "off")}");
                    break;
                case 0xC8:
                    Log("C8: reboot");
                    for (int i = 0; i < _lights.Length; i++)
                        _lights[i] = i < _posts ? (byte)2 : (byte)0;
                    Array.Clear(_relays);
                    break;
                case 0xCB:
                    _tabloRows[p[0]] = (p[1], p[2]);
                    Log($"CB: tablo row {p[0]:X2} = posts {p[1]}, {p[2]}");
                    break;
                case 0xCC:
                    Log("CC: tablo rows " + string.Join(", ", _tabloRows.Select(r => $"{r.Key:X2}→{r.Value.Item1}/{r.Value.Item2}")));
                    break;
                case 0xCE:
                    if (p.Length == 1) _tabloRows.Remove(p[0]); else _tabloRows.Clear();
                    Log(p.Length == 1 ? $"CE: tablo row {p[0]:X2} reset" : "CE: tablo reset");
                    break;
                case 0xCF: // cleaning: 2 = on (post closed), 1 = off
                    if (p[0] >= 1 && p[0] <= 20)
                        _lights[p[0] - 1] = p[1] == 2 ? (byte)3 : (byte)2;
                    Log($"CF: post {p[0]} cleaning {(p[1] == 2 ? "on" : "off")}");
                    break;
                case 0xCD:
                    _bootMode = true;
                    Log("CD: jump to boot");
                    return;
            }
        }
        Send(Ack(cmd));
    }

    private int ParseBoot(List<byte> acc)
    {
        if (acc[0] != 0xFF) return 1;
        if (acc.Count < 3) return 0;
        int len = acc[2] switch
        {
            0xB0 or 0xB3 or 0xB4 => 5,
            0xB2 => 8,
            0xB5 => 41,
            _ => 0
        };
        if (len == 0) return 1;
        if (acc.Count < len) return 0;
        if (!CrcOk(acc, len))
        {
            if (acc[1] == Address && len == 41) Send(new byte[] { 0xFF, 0xD0, 0xFD });
            return 1;
        }
        var f = acc.GetRange(0, len).ToArray();
        if (f[1] != Address) return len;
        uint addr = len >= 8 ? (uint)((f[3] << 16) | (f[4] << 8) | f[5]) : 0;
        switch (f[2])
        {
            case 0xB0:
                var id = new byte[] { 0xFF, Address, 0xB0, 0x42, 0x53, 0x52, 0x32, BootVersion, PageSize & 0xFF, McuId };
                Send(EvtadorBootProtocol.AppendCrc(id));
                Log("boot: identify");
                break;
            case 0xB4:
                Array.Fill(_flash, (byte)0xFF, 0, 122880);
                Send(new byte[] { 0xFF, 0xD1, 0xFD });
                Log("boot: erase");
                break;
            case 0xB5:
                Array.Copy(f, 7, _flash, addr + f[6] * 32u, 32);
                Send(new byte[] { 0xFF, 0xD1, 0xFD });
                break;
            case 0xB2:
                var page = new byte[3 + PageSize];
                page[0] = 0xFF; page[1] = Address; page[2] = 0xB2;
                Array.Copy(_flash, addr, page, 3, PageSize);
                Send(EvtadorBootProtocol.AppendCrc(page));
                break;
            case 0xB3:
                Send(new byte[] { 0xFF, 0xD1, 0xFD });
                _bootMode = false;
                Log("boot: go app — " + FlashSummary());
                break;
        }
        return len;
    }

    private static byte[] Ack(byte cmd) => EvtadorBootProtocol.AppendCrc(new byte[] { 0xFF, 0xCB, Address, 0x00, cmd });

    /// <summary> FC FF A0 id cmd lenHi lenLo data crc, CRC from the FF after FC. </summary>
    private static byte[] FcFrame(byte cmd, byte[] data)
    {
        var body = new List<byte> { 0xFF, 0xA0, Address, cmd, (byte)(data.Length >> 8), (byte)data.Length };
        body.AddRange(data);
        return new byte[] { 0xFC }.Concat(EvtadorBootProtocol.AppendCrc(body.ToArray())).ToArray();
    }

    private byte[] StatusFrame()
    {
        lock (_lock)
        {
            var data = new List<byte> { 0xA0 };
            var lights = new byte[5];
            for (int i = 0; i < 20; i++)
                lights[i / 4] |= (byte)(_lights[i] << (6 - (i % 4) * 2));
            data.AddRange(lights);
            data.Add((byte)_dips.Count);
            foreach (var dip in _dips)
            {
                var r = (byte[])dip.Record.Clone();
                for (int loop = 0; loop < 2; loop++)
                {
                    ushort measure = (ushort)(dip.Measure[loop] + (dip.Occupied[loop] ? 200 : 0));
                    r[15 + loop * 4] = (byte)(measure >> 8); r[16 + loop * 4] = (byte)measure;
                    r[17 + loop * 4] = (byte)(dip.Zero[loop] >> 8); r[18 + loop * 4] = (byte)dip.Zero[loop];
                    r[23 + loop] = (byte)(1 | (dip.Occupied[loop] ? 2 : 0));
                }
                data.AddRange(r);
            }
            data.Add(_posts);
            data.Add(_washType);
            data.Add((byte)_inputs);
            data.Add((byte)(_inputs >> 8));
            data.Add(0);
            return FcFrame(0xC9, data.ToArray());
        }
    }

    private void Send(byte[] frame)
    {
        try
        {
            _stream?.Write(frame);
        }
        catch (Exception ex)
        {
            Log("send: " + ex.Message);
        }
    }

    private string FlashSummary()
    {
        int used = _flash.Count(b => b != 0xFF);
        return $"flash: {used} programmed bytes, first 16: {Hex(_flash.Take(16))}";
    }

    public void ReadConsoleCommands()
    {
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            lock (_lock)
            {
                int n = w.Length > 1 && int.TryParse(w[1], out var v) ? v : 0;
                switch (w[0])
                {
                    case "light" when n >= 1 && n <= 20 && w.Length > 2:
                        _lights[n - 1] = w[2] switch { "red" => 1, "green" => 2, "cross" => 3, _ => 0 };
                        break;
                    case "occupy" or "free":
                        foreach (var dip in _dips)
                            for (int loop = 0; loop < 2; loop++)
                                if (dip.Record[loop] == n) dip.Occupied[loop] = w[0] == "occupy";
                        break;
                    case "input" when n >= 1 && n <= 16:
                        _inputs ^= (ushort)(1 << (n - 1));
                        break;
                    case "disconnect":
                        _client?.Close();
                        break;
                    case "flash":
                        Log(FlashSummary());
                        continue;
                    case "state":
                        break;
                    default:
                        Log("commands: light N green|red|cross|off · occupy A · free A · input N · disconnect · flash · state");
                        continue;
                }
                Log($"state: lights {string.Join("", _lights.Take(_posts))} inputs 0x{_inputs:X4} occupied " +
                    string.Join(",", _dips.SelectMany(d => new[] { (d.Record[0], d.Occupied[0]), (d.Record[1], d.Occupied[1]) }).Where(x => x.Item2).Select(x => x.Item1)));
            }
        }
    }

    private static string Hex(IEnumerable<byte> bytes) => string.Join(" ", bytes.Select(b => b.ToString("X2")));

    private static void Log(string line) => Console.WriteLine($"[stub {DateTime.Now:HH:mm:ss}] {line}");
}
