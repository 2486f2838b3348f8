/*
 * Drives a controller's serial bootloader through a TCP session held by ParkingTcpServer: it
 * enters boot by command, flashes an Intel HEX image page by page with optional erase, read-back
 * verify and jump to the application, and leaves boot on cancel. Each public entry point sets
 * State synchronously. It then runs its protocol steps on a background task inside
 * RunBootloaderExclusiveAsync for one session id, and finishes with State.Complete. All jobs share
 * the single _cts field, and a job's cancel handler compares its own token with the current one to
 * tell whether a later Cancel has taken over. Identify replies can change the static page size and
 * application end in EvtadorBootProtocol, and the verify framing below reads that page size.
 */
using System.Net.Sockets;

namespace Navigator_Server_v._1._0.Bootloader;

public sealed class EvtadorBootloaderService
{
    private readonly ParkingTcpServer _tcpServer;
    /// <summary>
    /// Token source of the newest job. Each Start method replaces it, and Cancel swaps in a fresh
    /// one before cancelling the old one.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Holds progress, log and the boot-ready flag. StartProgram reads BootReady and Cancel reads
    /// ControllerId as earlier jobs left them, so this object outlives a single job.
    /// </summary>
    public BootloaderJobState State { get; } = new();

    public EvtadorBootloaderService(ParkingTcpServer tcpServer)
    {
        _tcpServer = tcpServer;
    }

    public bool IsRunning => State.Running;

    public void Cancel(byte? uartAddressOverride = null)
    {
        // _cts is replaced before the running job is cancelled, so that job's catch always sees
        // that Cancel has taken over the state.
        var cancelled = _cts;
        _cts = new CancellationTokenSource();
        try { cancelled?.Cancel(); }
        catch { }

        var sidInt = _tcpServer.GetPrimaryConnectedControllerId();
        byte? sid = sidInt.HasValue ? (byte)sidInt.Value : null;
        // The UART address is taken in this order: the override, then the address stored in State,
        // then the connected session id, then 0xA0. With no override, no stored address and
        // session 0x05, frames go to 0x05; with no session at all the result is 0xA0, but the
        // branch below returns before sending.
        var uartAddr = uartAddressOverride ?? State.ControllerId ?? (sid ?? (byte)0xA0);
        State.SetBootReady(false);

        // Without a live stream nothing is sent to the controller; only the server-side session
        // flag and State are reset.
        if (!sid.HasValue || !_tcpServer.HasLiveSessionStream(sid.Value))
        {
            _tcpServer.SetBootloaderSessionActive(false);
            State.AddLog("Отмена: нет TCP-сессии — только сброс состояния на сервере.");
            State.Complete(false, "Сессия бутлоадера отключена", null);
            return;
        }

        var targetSid = sid.Value;
        State.SetRunning("goapp", "Выход из бутлоадера (команда 0xB3)…");
        State.AddLog($"Отмена: Go App FF {uartAddr:X2} B3 + CRC …");
        var ct = _cts.Token;
        // The 150 ms delay and the exclusive run both use the new token, so another Cancel issued
        // meanwhile can abort this go-app attempt.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(150, ct);
                await _tcpServer.RunBootloaderExclusiveAsync(targetSid, async (stream, token) =>
                {
                    var link = new NetworkStreamBootLink(stream, State.AddLog);
                    var frame = EvtadorBootProtocol.BuildSimpleCrc(uartAddr, EvtadorBootProtocol.CmdGoApp);
                    State.AddLog("Кадр выхода из boot: " + NetworkStreamBootLink.ToHex(frame));
                    // Waits up to 5000 ms for at most 16 bytes. The reply is only logged and never
                    // checked, so both an empty reply and an unexpected one still count as
                    // success.
                    var rx = await link.TransactAsync(frame, 16, 5000, token);
                    if (rx.Length > 0)
                        State.AddLog("RX: " + NetworkStreamBootLink.ToHex(rx));
                    State.AddLog("Контроллер выведен из бутлоадера в приложение.");
                }, ct);

                State.SetBootReady(false);
                State.Complete(true, "Контроллер выведен из бутлоадера");
            }
            catch (OperationCanceledException)
            {
                // A later Cancel has replaced _cts and owns the state now: it ends it or runs go-app.
                if (_cts?.Token != ct) return;
                _tcpServer.SetBootloaderSessionActive(false);
                State.SetBootReady(false);
                State.Complete(false, "Выход из boot отменён");
            }
            catch (Exception ex)
            {
                _tcpServer.SetBootloaderSessionActive(false);
                State.SetBootReady(false);
                State.AddLog("Не удалось отправить Go App: " + TranslateSocketError(ex.Message));
                State.Complete(false, "Не удалось вывести из бутлоадера", TranslateSocketError(ex.Message));
            }
        }, ct);
    }

    /// <summary>
    /// Throws at once if any job is running. The session id picks the TCP session, while
    /// uartAddress goes into every bootloader frame.
    /// </summary>
    public void StartConnectBoot(byte sessionControllerId, byte uartAddress = 0xA0)
    {
        if (State.Running)
            throw new InvalidOperationException("Уже выполняется операция бутлоадера");

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        State.Reset(false);
        State.SetRunning("connect", "Подключение к бутлоадеру по команде…");
        State.AddLog($"TCP-сессия: 0x{sessionControllerId:X2}, UART-адрес boot: 0x{uartAddress:X2}");

        _ = Task.Run(async () =>
        {
            try
            {
                // keepPaused leaves the poll loop paused after the action so a later StartProgram
                // can reuse the ready bootloader.
                await _tcpServer.RunBootloaderExclusiveAsync(sessionControllerId, async (stream, token) =>
                {
                    var link = new NetworkStreamBootLink(stream, State.AddLog);
                    await ConnectBootByCommandAsync(link, uartAddress, token);
                }, ct, keepPaused: true);

                // keepBootReady leaves BootReady set, so a following StartProgram can skip the
                // jump sequence and only re-identify.
                State.Complete(true, "Бутлоадер на связи. Можно прошивать.", keepBootReady: true);
            }
            catch (OperationCanceledException)
            {
                // A later Cancel has replaced _cts and owns the state now: it ends it or runs go-app.
                if (_cts?.Token != ct) return;
                _tcpServer.SetBootloaderSessionActive(false);
                State.Complete(false, "Подключение отменено", "Отменено пользователем");
            }
            catch (Exception ex)
            {
                _tcpServer.SetBootloaderSessionActive(false);
                State.Complete(false, "Ошибка подключения к бутлоадеру", TranslateSocketError(ex.Message));
            }
        }, ct);
    }

    /// <summary>
    /// Throws if a job is running. Erase, verify and goApp switch on the matching stages of
    /// ProgramFlashAsync.
    /// </summary>
    public void StartProgram(byte sessionControllerId, string hexContent, bool erase, bool verify, bool goApp, byte uartAddress = 0xA0)
    {
        if (State.Running)
            throw new InvalidOperationException("Прошивка уже выполняется");

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Captured before any reset; Reset(true) runs only when the bootloader is not ready, so an
        // entry made earlier by StartConnectBoot survives.
        var alreadyBoot = State.BootReady;

        if (!alreadyBoot)
            State.Reset(true);

        State.SetRunning(alreadyBoot ? "parse" : "connect",
            alreadyBoot ? "Разбор Intel HEX…" : "Подключение к бутлоадеру по команде…");

        _ = Task.Run(async () =>
        {
            try
            {
                await _tcpServer.RunBootloaderExclusiveAsync(sessionControllerId, async (stream, token) =>
                {
                    var link = new NetworkStreamBootLink(stream, State.AddLog);
                    // BootReady is read again here because it may have been cleared after the
                    // snapshot, for example by Cancel calling SetBootReady(false). In that case
                    // the full jump sequence runs.
                    if (!(alreadyBoot && State.BootReady))
                        await ConnectBootByCommandAsync(link, uartAddress, token);
                    else
                    {
                        State.AddLog("Бутлоадер уже подключён — повторный Identify…");
                        // If the bootloader no longer answers Identify, the job falls back to the
                        // full jump-to-boot sequence instead of failing.
                        if (!await TryIdentifyBootAsync(link, uartAddress, token))
                            await ConnectBootByCommandAsync(link, uartAddress, token);
                    }

                    await ProgramFlashAsync(link, uartAddress, hexContent, erase, verify, goApp, token);
                }, ct);

                State.Complete(true, goApp ? "Прошивка завершена, контроллер запущен" : "Прошивка завершена");
            }
            catch (OperationCanceledException)
            {
                // A later Cancel has replaced _cts and owns the state now: it ends it or runs go-app.
                if (_cts?.Token != ct) return;
                _tcpServer.SetBootloaderSessionActive(false);
                State.Complete(false, "Прошивка отменена", "Отменено пользователем");
            }
            catch (Exception ex)
            {
                _tcpServer.SetBootloaderSessionActive(false);
                State.Complete(false, "Ошибка прошивки", TranslateSocketError(ex.Message));
            }
        }, ct);
    }

    /// <summary>
    /// Matching is case-insensitive. Only messages containing "non-connected" are replaced with the
    /// hint text; every other message passes through unchanged.
    /// </summary>
    private static string TranslateSocketError(string message)
    {
        if (message.Contains("non-connected", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("not allowed on non-connected", StringComparison.OrdinalIgnoreCase))
            return "TCP-сокет недоступен. Дождитесь подключения контроллера (Клиентов: 1), затем нажмите «Подключить бутлоадер».";
        return message;
    }

    /// <summary>
    /// Sends the jump frame twice, 700 ms apart, with no reply read. After a further 400 ms it runs
    /// Identify, so roughly 1.1 s pass before the first Identify attempt. It throws if Identify
    /// fails, which leaves BootReady false.
    /// </summary>
    private async Task ConnectBootByCommandAsync(
        NetworkStreamBootLink link,
        byte uartAddress,
        CancellationToken ct)
    {
        State.SetRunning("connect", "Команда входа в boot (Ethernet CD)…");
        State.SetBootReady(false);

        // The reference line below is logged only for address 0xA0; for other addresses just the
        // built frame is shown.
        var jump = EvtadorBootProtocol.BuildWashEthernetJumpBoot(uartAddress);
        State.AddLog("======== ВХОД В BOOT ПО КОМАНДЕ (Ethernet 2400) ========");
        State.AddLog("Команда: FF " + uartAddress.ToString("X2") + " A9 CD + CRC");
        State.AddLog("Кадр:    " + NetworkStreamBootLink.ToHex(jump));
        if (uartAddress == 0xA0)
            State.AddLog("Эталон:  FF A0 A9 CD 8F D7");
        State.AddLog("ACK не ждём — приложение прыгает в boot.");

        await link.SendAsync(jump, ct);
        await Task.Delay(700, ct);
        State.AddLog("Повтор команды входа в boot…");
        await link.SendAsync(jump, ct);

        await Task.Delay(400, ct);

        State.AddLog("Identify бутлоадера (0xB0)…");
        if (!await TryIdentifyBootAsync(link, uartAddress, ct))
            throw new InvalidOperationException(
                "Бутлоадер не ответил на Identify (0xB0). Проверьте boot hex на контроллере и UART USR-K7 = 2400.");

        // BootReady is set only after Identify has answered, together with the UART address that
        // worked.
        State.SetBootReady(true, uartAddress);
        State.AddLog("Бутлоадер на связи. Можно прошивать.");
    }

    /// <summary>
    /// Runs on a bootloader already identified, so any page size and app end set by
    /// ApplyMcuFromIdentify are in force before the verify frame length is computed here. Stages
    /// run in order: parse, optional erase, write, optional verify, optional go-app. Any failure
    /// throws to the caller's catch.
    /// </summary>
    private async Task ProgramFlashAsync(
        NetworkStreamBootLink link,
        byte uartAddress,
        string hexContent,
        bool erase,
        bool verify,
        bool goApp,
        CancellationToken ct)
    {
        State.SetRunning("parse", "Разбор Intel HEX…");
        FlashImage flash;
        try
        {
            flash = IntelHexParser.ParseText(hexContent);
        }
        catch (Exception ex)
        {
            // Only the parser's message is kept, prefixed so the final error names the HEX stage;
            // the original exception is not passed on as an inner exception.
            throw new InvalidOperationException("HEX: " + ex.Message);
        }

        var pages = flash.EnumeratePages().ToList();
        if (pages.Count == 0)
            throw new InvalidOperationException("В HEX нет данных ниже границы приложения");

        // All four bytes at addresses 0 to 3 must be present in the image; one missing byte
        // rejects it.
        if (!flash.Bytes.ContainsKey(0) || !flash.Bytes.ContainsKey(1) ||
            !flash.Bytes.ContainsKey(2) || !flash.Bytes.ContainsKey(3))
            throw new InvalidOperationException("В HEX нет вектора сброса (0x0000)");

        State.AddLog($"Прошивка: {pages.Count} стр., {flash.Bytes.Count} байт");

        if (erase)
        {
            State.SetRunning("erase", "Стирание приложения…");
            var tx = EvtadorBootProtocol.BuildSimpleCrc(uartAddress, EvtadorBootProtocol.CmdEraseApp);
            // Erase gets a 30 s timeout, far longer than the other commands, and any reply other
            // than an ACK OK triple aborts the job.
            var rx = await link.TransactAsync(tx, 16, 30000, ct);
            if (!IsAckOk(rx))
                throw new InvalidOperationException("Erase failed: " + DescribeAck(rx));
            State.AddLog("Erase OK");
        }

        State.SetRunning("write", "Запись прошивки (0xB5, Ethernet 2400)…");
        State.SetProgress(0, pages.Count, "Запись…");

        for (var i = 0; i < pages.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (addr, page) = pages[i];

            // Each page goes out as PartCount frames. Each part gets up to 6 attempts with 8 s
            // reply timeouts and a 250 ms pause after each failure, so one bad part can take about
            // 6 × 8.25 = 49.5 s before the job fails.
            for (byte part = 0; part < EvtadorBootProtocol.PartCount; part++)
            {
                var ok = false;
                string lastErr = "";
                for (var attempt = 1; attempt <= 6; attempt++)
                {
                    var tx = EvtadorBootProtocol.BuildWritePart(uartAddress, addr, part, page);
                    var rx = await link.TransactAsync(tx, 16, 8000, ct);
                    if (IsAckOk(rx)) { ok = true; break; }

                    lastErr = DescribeAck(rx);
                    State.AddLog($"Повтор {attempt}/6 @ 0x{addr:X5} part {part}: {lastErr}");
                    await Task.Delay(250, ct);
                }

                if (!ok)
                    throw new InvalidOperationException($"Write failed at 0x{addr:X5} part {part}: {lastErr}");

                await Task.Delay(100, ct);
            }

            // Progress counts pages, not parts; it is updated only after every part of the page is
            // acknowledged.
            State.SetProgress(i + 1, pages.Count, $"Страница {i + 1}/{pages.Count} @ 0x{addr:X5}");
            await Task.Delay(200, ct);
        }

        // The verify buffer is 32 bytes larger than one frame to allow for leading noise.
        // minBytes lets the read return once a full frame has arrived.
        var readFrameLen = 3 + EvtadorBootProtocol.PageSize + 2;
        // With a page size of 128, one read frame is 3 + 128 + 2 = 133 bytes and the receive
        // buffer is 165 bytes.
        if (verify)
        {
            State.SetRunning("verify", "Проверка (0xB2)…");
            await Task.Delay(300, ct);
            for (var i = 0; i < pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (addr, page) = pages[i];
                byte[]? data = null;
                for (var attempt = 1; attempt <= 5; attempt++)
                {
                    var tx = EvtadorBootProtocol.BuildReadPage(uartAddress, addr);
                    var rx = await link.TransactAsync(tx, readFrameLen + 32, 12000, ct, minBytes: readFrameLen);
                    // A frame with a valid CRC is accepted only if it carries exactly PageSize
                    // data bytes; otherwise data is cleared and the read is retried, up to 5
                    // times.
                    if (TryParseReadPage(rx, out data) && data!.Length == EvtadorBootProtocol.PageSize)
                        break;
                    data = null;
                    await Task.Delay(200, ct);
                }

                if (data == null)
                    throw new InvalidOperationException($"Verify read failed at 0x{addr:X5}");

                // The first differing byte ends the job, and the reported address is absolute:
                // page 0x00100 with k = 5 reports 0x00105.
                for (var k = 0; k < EvtadorBootProtocol.PageSize; k++)
                {
                    if (data[k] != page[k])
                        throw new InvalidOperationException($"Verify mismatch at 0x{addr + (uint)k:X5}");
                }

                State.SetProgress(i + 1, pages.Count, $"Verify {i + 1}/{pages.Count}");
                await Task.Delay(80, ct);
            }

            State.AddLog("Verify OK");
        }

        if (goApp)
        {
            State.SetRunning("goapp", "Запуск приложения…");
            var frame = EvtadorBootProtocol.BuildSimpleCrc(uartAddress, EvtadorBootProtocol.CmdGoApp);
            // The reply is not checked; BootReady is cleared regardless, since the controller is
            // expected to have left boot.
            await link.TransactAsync(frame, 16, 5000, ct);
            State.SetBootReady(false);
            State.AddLog("Контроллер перезапущен в приложение");
        }
    }

    /// <summary>
    /// Sends two 0xFF bytes and waits 40 ms before the Identify frame. It then tries up to 12 times
    /// with 400 ms reply timeouts and 80 ms pauses, about 5.8 s in the worst case, and returns
    /// false if none looks like an Identify reply.
    /// </summary>
    private async Task<bool> TryIdentifyBootAsync(NetworkStreamBootLink link, byte uartAddress, CancellationToken ct)
    {
        await link.SendAsync(new byte[] { 0xFF, 0xFF }, ct);
        await Task.Delay(40, ct);

        var id = EvtadorBootProtocol.BuildSimpleCrc(uartAddress, EvtadorBootProtocol.CmdIdentify);
        for (var attempt = 1; attempt <= 12; attempt++)
        {
            var rx = await link.TransactAsync(id, 64, 400, ct);
            if (LooksLikeIdentify(rx, out var ver, out var ps, out var mcuId))
            {
                // Applied before the log line, so the logged page size is the one now in force.
                ApplyMcuFromIdentify(ps, mcuId);
                State.AddLog($"Бутлоадер v={ver}, страница {EvtadorBootProtocol.PageSize} B");
                return true;
            }

            State.AddLog($"Identify попытка {attempt}/12 — нет ответа…");
            await Task.Delay(80, ct);
        }

        return false;
    }

    /// <summary>
    /// A known MCU id wins and applies its whole profile. Otherwise only page sizes 64, 128 or 256
    /// set the page size and app end from this table. Any other value, including 0 from the short
    /// Identify form, leaves the current settings unchanged.
    /// </summary>
    private void ApplyMcuFromIdentify(int pageSize, byte mcuId)
    {
        var p = McuProfile.ById(mcuId);
        if (p != null)
        {
            EvtadorBootProtocol.ApplyProfile(p);
            State.AddLog($"МК: {p.Name}, app до 0x{p.AppEnd:X}");
            return;
        }

        if (pageSize is 64 or 128 or 256)
        {
            EvtadorBootProtocol.PageSize = pageSize;
            EvtadorBootProtocol.AppEnd = pageSize switch
            {
                64 => 0x00001800,
                128 => 0x00007000,
                _ => 0x0001E000
            };
        }
    }

    /// <summary>
    /// Scans the whole reply, so an ACK triple after leading noise still counts. Replies shorter
    /// than three bytes, including empty ones, give false.
    /// </summary>
    private static bool IsAckOk(byte[] rx)
    {
        for (var i = 0; i + 2 < rx.Length; i++)
        {
            if (rx[i] == 0xFF && rx[i + 1] == EvtadorBootProtocol.AckOk && rx[i + 2] == 0xFD)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The first FF … FD triple decides the text, even if a later triple in the same reply differs.
    /// Without any triple, only an empty reply reads as "no answer".
    /// </summary>
    private static string DescribeAck(byte[] rx)
    {
        for (var i = 0; i + 2 < rx.Length; i++)
        {
            if (rx[i] != 0xFF || rx[i + 2] != 0xFD)
                continue;
            return rx[i + 1] switch
            {
                EvtadorBootProtocol.AckOk => "ACK OK",
                EvtadorBootProtocol.AckErr => "NACK CRC/данные",
                0xD2 => "NACK RX timeout",
                0xD3 => "NACK адрес",
                _ => $"код 0x{rx[i + 1]:X2}"
            };
        }

        return rx.Length == 0 ? "нет ответа" : "неизвестный ответ";
    }

    /// <summary>
    /// Slides a window over the reply looking for an FF start byte with the read-page command at
    /// offset 2. With a page size of 128, a 133-byte frame is checked: the CRC covers the first 131
    /// bytes, and the 128 bytes after the 3-byte header become the data.
    /// </summary>
    private static bool TryParseReadPage(byte[] rx, out byte[]? data)
    {
        data = null;
        var frameLen = 3 + EvtadorBootProtocol.PageSize + 2;
        for (var start = 0; start + frameLen <= rx.Length; start++)
        {
            if (rx[start] != 0xFF || rx[start + 2] != EvtadorBootProtocol.CmdReadPage)
                continue;

            var frame = rx.AsSpan(start, frameLen);
            var payload = frame[..^2];
            // The CRC is stored low byte first, so the low byte sits in the second-to-last
            // position and the high byte last.
            var crc = Crc16Modbus.ComputeChecksum(payload.ToArray(), 0, payload.Length);
            if (frame[^2] == (byte)(crc & 0xFF) && frame[^1] == (byte)(crc >> 8))
            {
                data = payload[3..].ToArray();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A match needs at least 8 bytes from the start byte: FF at offset 0, the Identify command at
    /// offset 2, four fixed bytes at offsets 3 to 6, and the version at offset 7. The byte at
    /// offset 1 is not checked.
    /// </summary>
    private static bool LooksLikeIdentify(byte[] rx, out byte ver, out int pageSize, out byte mcuId)
    {
        ver = 0;
        pageSize = 0;
        mcuId = 0;

        for (var i = 0; i + 7 < rx.Length; i++)
        {
            if (rx[i] == 0xFF && rx[i + 2] == EvtadorBootProtocol.CmdIdentify && rx[i + 3] == 0x42 &&
                rx[i + 4] == 0x53 && rx[i + 5] == 0x52 && rx[i + 6] == 0x32)
            {
                ver = rx[i + 7];
                // The long form covers ten bytes from the start of the match plus a two-byte CRC,
                // and only this form supplies page size and MCU id; otherwise they stay 0. The page
                // size is one byte, so 256 arrives as 0.
                if (i + 12 <= rx.Length)
                {
                    var w = rx.AsSpan(i, 10);
                    var c = Crc16Modbus.ComputeChecksum(w.ToArray(), 0, w.Length);
                    if (rx[i + 10] == (byte)(c & 0xFF) && rx[i + 11] == (byte)(c >> 8))
                    {
                        // A zero byte maps to 256 and any other value is taken as is, so 0x40
                        // gives 64.
                        pageSize = rx[i + 8] == 0 ? 256 : rx[i + 8];
                        mcuId = rx[i + 9];
                        return true;
                    }
                }

                if (i + 10 <= rx.Length)
                {
                    var w = rx.AsSpan(i, 8);
                    var c = Crc16Modbus.ComputeChecksum(w.ToArray(), 0, w.Length);
                    if (rx[i + 8] == (byte)(c & 0xFF))
                        return true;
                }

                return true;
            }
        }

        return false;
    }
}
