/*
 * Accepts one controller TCP connection at a time and learns the controller address from its first
 * C9 or C0 frame. It then loops: send ParkingManager's next command, wait for a matching reply,
 * count it as acknowledged or retried, and decode it. Inbound bytes collect in a per-wait buffer
 * that is realigned to a frame start and parsed as FC FF frames or older FF frames, each checked
 * with Crc16Modbus. C9 status feeds traffic lights, posts, inputs and loop readings into
 * ParkingManager, and C2 settings are logged and passed on. The exchange loop and
 * RunBootloaderExclusiveAsync share _sessionStream under _streamLock, and _bootloaderSessionActive
 * makes the loop idle.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Collections.Generic;

namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// Start opens the listener and launches ListenForClients on the thread pool. Stop clears
    /// _isRunning, stops the listener and closes the live client. All parsing, framing and status
    /// decoding runs inside the HandleClient session that the listener loop awaits, so sessions run
    /// one after another and share the session fields below.
    /// </summary>
    public class ParkingTcpServer
    {
        /// <summary>
        /// Each Start creates a fresh listener from _address and _port. Stop stops it but keeps the
        /// reference, and a later Start replaces it.
        /// </summary>
        private TcpListener? _listener;
        private readonly string _address;
        /// <summary>
        /// Only SetPort changes this value. The running listener stays bound to the port it was
        /// started with until Stop and Start run again.
        /// </summary>
        private int _port;
        private readonly ParkingManager _parkingManager;
        /// <summary>
        /// Both the accept loop and the exchange loop poll this flag. Stop clears it first, so both
        /// loops leave at their next check instead of starting more work.
        /// </summary>
        private bool _isRunning;
        private Task? _listenerTask;
        private DateTime? _startTime;
        /// <summary>
        /// Set as soon as a connection is accepted, before any sync frame arrives. HandleClient's
        /// finally block, DisconnectCurrentClient and Stop clear it. GetConnectedClientsCount reads
        /// it to report a connection that has not been identified yet.
        /// </summary>
        private TcpClient? _currentClient;
        /// <summary>
        /// Keyed by the controller address taken from the sync frame. HandleClient adds one entry
        /// after identification and removes it when its session ends. DisconnectCurrentClient and
        /// Stop clear the whole map.
        /// </summary>
        private ConcurrentDictionary<byte, TcpClient> _activeControllers = new ConcurrentDictionary<byte, TcpClient>();
        
        public bool IsRunning => _isRunning;
        
        public int Port 
        {
            get
            {
                // Every read of Port writes a console line, so polling it from a UI loop also
                // fills the console.
                Console.WriteLine($"🔍 Запрос порта: возвращаю {_port}");
                return _port;
            }
        }
        
        public string Address => _address;
        
        public DateTime? StartTime => _startTime;

        /// <summary>EVTADOR 2026: один постоянный прослушивающий сокет; кадры приходят при подключении контроллера (входящее TCP), не при исходящем «пробуждении» C9 с ПК — как панель T28.</summary>
        private const int ListenBacklog = 128;

        /// <summary>Максимальная длина тела кадра и буфера чтения.</summary>
        private const int MaxLegacyPayloadBytes = 8192;

        /// <summary>Последний входящий кадр (для диагностики /tcp-diagnostic).</summary>
        private int _lastInboundBytes;
        /// <summary>
        /// These fields, together with _lastInboundBytes, describe only the latest parsed frame.
        /// RecordInboundParse overwrites them, and ClearTcpInboundDiagnostics resets them when a
        /// session starts or ends.
        /// </summary>
        private string _lastInboundHex = "";
        private bool _lastParseOk;
        private byte? _lastParsedCmd;
        private string _lastParseNote = "";

        /// <summary>Поток текущей сессии ПК↔МК; параллельные вызовы отправки не должны чередовать записи.</summary>
        private NetworkStream? _sessionStream;
        /// <summary>
        /// One permit. The exchange loop takes it for each send-and-wait cycle, and
        /// RunBootloaderExclusiveAsync takes it for its whole action, so their reads and writes on
        /// the shared stream never interleave.
        /// </summary>
        private readonly SemaphoreSlim _streamLock = new SemaphoreSlim(1, 1);

        /// <summary>Пользователь нажал «Подключить бутлоадер» — базовый цикл не читает этот поток, чтобы ответы 75 06 / 75 06 02 не отбрасывались как «байты до FF C9».</summary>
        private volatile bool _bootloaderSessionActive;
        
        public ParkingTcpServer(string address, int port, ParkingManager manager)
        {
            _address = address ?? "0.0.0.0";
            _port = port;
            _parkingManager = manager ?? throw new ArgumentNullException(nameof(manager));
        }

        /// <summary>Поле lastSessionEnded: после разрыва сессия сбрасывается и снова слушает порт — новое подключение возможно.</summary>
        private string _lastSessionEndedUtcIso = "";
        /// <summary>
        /// Written by HandleClient's finally block and by DisconnectCurrentClient.
        /// ClearTcpInboundDiagnostics leaves it alone, so the diagnostic JSON can still explain why
        /// clientsCount is 0.
        /// </summary>
        private string _lastSessionEndReason = "";

        /// <summary>
        /// Builds an anonymous object and serialises it with System.Text.Json, so the JSON property
        /// names are the member names below. Empty end-of-session strings become null, and
        /// lastParsedCmd becomes a two-digit hex string such as C9, or null. The hint text appears
        /// only when the count is 0.
        /// </summary>
        public string GetTcpInboundDiagnosticJson()
        {
            int cc = GetConnectedClientsCount();
            var o = new
            {
                running = _isRunning,
                port = _port,
                address = _address,
                clientsCount = cc,
                hasClientConnection = cc > 0,
                lastInboundBytes = _lastInboundBytes,
                lastInboundHex = _lastInboundHex,
                lastParseOk = _lastParseOk,
                lastParsedCmd = _lastParsedCmd.HasValue ? _lastParsedCmd.Value.ToString("X2") : null,
                lastParseNote = _lastParseNote,
                lastSessionEndedUtc = string.IsNullOrEmpty(_lastSessionEndedUtcIso) ? null : _lastSessionEndedUtcIso,
                lastSessionEndReason = string.IsNullOrEmpty(_lastSessionEndReason) ? null : _lastSessionEndReason,
                hint = cc == 0
                    ? "clients=0 — сейчас нет TCP-подключения контроллера; опрос C9 и данные на сайт не поступают. Смотрите lastSessionEndReason (кто закрыл: удалённая сторона или ручной сброс). Ниже — снимок последнего кадра до разрыва."
                    : null
            };
            return JsonSerializer.Serialize(o);
        }

        /// <summary>После закрытия сессии останется строка «причина разрыва» — ниже сбрасываем снимок последнего кадра, иначе UI вводит в заблуждение («кадры есть», clients=0).</summary>
        private void ClearTcpInboundDiagnostics(string? noteAfterClose = null)
        {
            // Resets the last-frame snapshot but keeps the session-end fields. The optional note
            // replaces the parse note, so the UI can show why no frame is listed.
            _lastInboundHex = "";
            _lastInboundBytes = 0;
            _lastParseOk = false;
            _lastParsedCmd = null;
            _lastParseNote = noteAfterClose ?? "";
        }
        
        /// <summary>
        /// Stores a space-separated hex dump of at most 384 bytes, with "..." appended for longer
        /// input. For example, 500 bytes are shown as 384 pairs followed by "...". The caller
        /// passes the bytes consumed for one frame, including any bytes the parser skipped before
        /// it. A null message records a parse failure with no command.
        /// </summary>
        private void RecordInboundParse(byte[] buffer, int bytesRead, ProtocolMessage? message)
        {
            int show = Math.Min(bytesRead, 384);
            var sb = new StringBuilder(show * 3);
            for (int i = 0; i < show; i++)
            {
                sb.AppendFormat("{0:X2} ", buffer[i]);
            }
            if (bytesRead > show)
            {
                sb.Append("...");
            }
            _lastInboundHex = sb.ToString().TrimEnd();
            _lastInboundBytes = bytesRead;
            if (message != null)
            {
                _lastParseOk = true;
                _lastParsedCmd = message.Command;
                _lastParseNote = $"ok, cmd=0x{message.Command:X2}, dataLen={message.Data?.Length ?? 0}";
            }
            else
            {
                _lastParseOk = false;
                _lastParsedCmd = null;
                _lastParseNote = "ParsePacket вернул null (смотрите консоль сервера)";
            }
        }
        
        /// <summary>
        /// Calling Start while running only logs. If binding fails, for example because the port is
        /// in use or the address is invalid, _isRunning stays false and the exception goes back to
        /// the caller; nothing is retried.
        /// </summary>
        public void Start()
        {
            if (_isRunning)
            {
                Console.WriteLine($"ℹ️ TCP сервер уже запущен на порту {_port}");
                return;
            }
            
            try
            {
                Console.WriteLine($"🚀 Запуск TCP сервера на порту {_port}...");
                _listener = new TcpListener(System.Net.IPAddress.Parse(_address), _port);
                // Up to 128 pending connections can queue. Connections beyond the live session
                // wait here until ListenForClients returns from HandleClient.
                _listener.Start(ListenBacklog);
                _isRunning = true;
                // Local time. Stop resets it to null.
                _startTime = DateTime.Now;
                // The task is stored but never awaited; ListenForClients handles its own errors.
                _listenerTask = Task.Run(ListenForClients);
                Console.WriteLine($"✅ TCP сервер успешно запущен на {_address}:{_port}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка запуска TCP сервера на порту {_port}: {ex.Message}");
                _isRunning = false;
                throw;
            }
        }
        
        /// <summary>
        /// Clearing _isRunning before stopping the listener matters. The pending
        /// AcceptTcpClientAsync then fails, and ListenForClients sees the flag false and drops that
        /// error quietly. Closing the client makes any pending read in HandleClient throw, which
        /// ends the session through its finally block.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;
                
            Console.WriteLine($"⏹️ Остановка TCP сервера на порту {_port}...");
            _isRunning = false;
            
            try
            {
                _listener?.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка при остановке listener: {ex.Message}");
            }
            
            try
            {
                _currentClient?.Close();
            }
            catch { /* игнорируем */ }
            
            _currentClient = null;
            // The map is cleared here as well as in HandleClient's finally block, so readers see
            // no controller as soon as Stop returns.
            _activeControllers.Clear();
            _startTime = null;
            Console.WriteLine($"✅ TCP сервер на порту {_port} остановлен");
        }
        
        /// <summary>
        /// Accepts 1 to 65535 inclusive and only stores the value. A running server keeps listening
        /// on the old port and just logs that a restart is needed.
        /// </summary>
        public void SetPort(int newPort)
        {
            if (newPort < 1 || newPort > 65535)
                throw new ArgumentException("Неверный порт");
                
            Console.WriteLine($"📝 Изменение порта TCP сервера: {_port} → {newPort}");
            _port = newPort;
            
            if (_isRunning)
            {
                Console.WriteLine($"⚠️ Для применения нового порта {newPort} требуется перезапуск сервера");
            }
        }
        
        /// <summary>
        /// Sessions are strictly sequential: the loop awaits HandleClient before the next accept,
        /// so a second controller that connects meanwhile waits in the listener backlog. Accept and
        /// session errors are logged only while running and never end the loop; only _isRunning
        /// turning false does.
        /// </summary>
        private async Task ListenForClients()
        {
            Console.WriteLine("🔍 Режим одного клиента: ожидание подключения контроллера (после каждого разрыва — снова ожидание).");
            while (_isRunning)
            {
                try
                {
                    TcpClient client = await _listener!.AcceptTcpClientAsync();
                    // Stop can run while the accept is pending. A connection that completes in
                    // that window is closed instead of starting a session.
                    if (!_isRunning)
                    {
                        try { client.Close(); } catch { /* ignore */ }
                        break;
                    }
                    // Recorded before the handshake, so GetConnectedClientsCount reports 1 during
                    // the sync wait.
                    _currentClient = client;
                    Console.WriteLine("✅ Подключён один клиент. Обмен до разрыва удалённой стороной или остановки TCP-сервера.");

                    // HandleClient catches its own errors and closes the client. Control therefore
                    // comes back here after every session, whether it ended by disconnect, sync
                    // timeout or Stop.
                    await HandleClient(client);

                    if (_isRunning)
                    {
                        Console.WriteLine("🔁 Сессия завершена. Слушатель активен — ждём новое подключение контроллера на том же порту.");
                    }
                }
                catch (Exception ex)
                {
                    // After Stop, disposing the listener surfaces here as an exception; the flag
                    // check keeps that expected error out of the console.
                    if (_isRunning)
                    {
                        Console.WriteLine($"❌ Ошибка приёма клиента: {ex.Message}");
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the map count when a controller is identified, otherwise 1 while a raw
        /// connection exists, otherwise 0. For example, during the wait of up to 45 seconds for the
        /// sync frame the map is empty but _currentClient is set, so the result is 1.
        /// </summary>
        public int GetConnectedClientsCount()
        {
            int fromDict = _activeControllers.Count;
            if (fromDict > 0)
                return fromDict;
            // Синхра ещё не распознана → в словаре 0, но TCP-сессия с контроллером уже есть
            if (_currentClient != null)
                return 1;
            return 0;
        }

        /// <summary>Адреса контроллеров с активной TCP-сессией (после синхры). На один порт — только один контроллер.</summary>
        public int[] GetConnectedControllerIds()
        {
            // Addresses are sorted ascending and widened to int; for example, key 0xA0 is returned
            // as 160.
            return _activeControllers.Keys.OrderBy(k => k).Select(k => (int)k).ToArray();
        }

        /// <summary>Первый адрес из словаря (при нескольких ключах в будущем выбирайте по UI).</summary>
        public int? GetPrimaryConnectedControllerId()
        {
            var ids = GetConnectedControllerIds();
            // Returns the lowest identified address, or null when there is none.
            return ids.Length > 0 ? ids[0] : null;
        }

        /// <summary>После протокола намерения: есть открытый TCP к этому адресу и текущая сессия (без синхры C9 нет _sessionStream и словаря).</summary>
        public bool HasLiveSessionStream(byte controllerId)
        {
            // _sessionStream belongs to the single live session, not to an address, so these
            // checks are independent. The result is true only when this address completed sync and
            // the current stream is still writable.
            return _activeControllers.ContainsKey(controllerId)
                   && _sessionStream != null
                   && _sessionStream.CanWrite;
        }

        /// <summary>
        /// Бутлоадер (Program.cs): на том же TCP-сокете, что и боевой протокол, без параллельного Connect.
        /// Контроллер на 192.168.3.151 слушает принятие сокета на этот порт и совмещает сессию со сканированием C9.
        /// В блоке блокировки выставляется _bootloaderSessionActive, чтобы базовый цикл не читал тот же NetworkStream.
        /// keepPaused: до вызывающего прогона (например идентификация Быстрый → OTA) не сбрасывать pause после Action.
        /// При keepPaused: сам вызывающий обязан вызвать <see cref="SetBootloaderSessionActive"/>(false) в finally.
        /// </summary>
        public async Task RunBootloaderExclusiveAsync(
            byte controllerId,
            Func<NetworkStream, CancellationToken, Task> action,
            CancellationToken ct,
            bool keepPaused = false)
        {
            if (!_activeControllers.ContainsKey(controllerId))
                throw new InvalidOperationException($"Контроллер 0x{controllerId:X2} не подключён по TCP");

            // Both checks run before waiting for the lock. The stream captured here is the one
            // handed to the action.
            var stream = _sessionStream;
            if (stream == null || !stream.CanWrite)
                throw new InvalidOperationException("TCP-сокет сессии недоступен. Дождитесь «Клиентов: 1» и синхро C9, затем снова «Подключить бутлоадер».");

            // Waits until the exchange loop finishes its current send-and-wait cycle, which can
            // last up to the 50-second reply timeout plus pauses. If ct is cancelled during the
            // wait, the exception leaves before the flag is set and before any permit is held.
            await _streamLock.WaitAsync(ct);
            // Set while holding the lock. When the exchange loop next gets the lock, it sees the
            // flag and idles instead of reading the stream.
            _bootloaderSessionActive = true;
            try
            {
                // The action owns the stream for its whole run. Its exceptions reach the caller
                // after the finally block releases the lock.
                await action(stream, ct);
            }
            finally
            {
                // With keepPaused the flag stays true after the release, so the exchange loop
                // keeps idling in 200 ms steps. This lasts until SetBootloaderSessionActive(false)
                // is called or the session ends, because HandleClient's finally block also clears
                // the flag.
                if (!keepPaused)
                    _bootloaderSessionActive = false;
                _streamLock.Release();
            }
        }

        /// <summary>После OTA/сессии через TCP: дать циклу C9 снова читать этот же поток (старый клиент продолжал бы с пустым буфером парсера).</summary>
        public void SetBootloaderSessionActive(bool active)
        {
            // Only flips the volatile flag and takes no lock, so a caller can run it from a
            // finally block while _streamLock is held elsewhere.
            _bootloaderSessionActive = active;
        }

        /// <summary>
        /// Closing the socket makes the exchange loop's pending read or write throw. HandleClient
        /// then leaves its loop and runs its finally block, which records its own end reason in
        /// place of the one written here. With no current client the method does nothing.
        /// </summary>
        public void DisconnectCurrentClient()
        {
            try
            {
                if (_currentClient != null)
                {
                    // Закрываем сокет и забываем клиента
                    _activeControllers.Clear();
                    _currentClient.Close();
                    _currentClient = null;
                    // "o" gives a round-trip ISO 8601 timestamp in UTC.
                    _lastSessionEndedUtcIso = DateTime.UtcNow.ToString("o");
                    _lastSessionEndReason = "ручное отключение через API/UI (DisconnectCurrentClient)";
                    ClearTcpInboundDiagnostics("TCP-сессия закрыта вручную.");
                    Console.WriteLine("📴 Текущий клиент отключён по запросу (перезагрузка/сброс).");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка при отключении клиента: {ex.Message}");
                // Even when Close throws, the client reference and the controller map are dropped,
                // so the server reports no connection.
                _currentClient = null;
                _activeControllers.Clear();
                _lastSessionEndedUtcIso = DateTime.UtcNow.ToString("o");
                _lastSessionEndReason = "ошибка при отключении клиента: " + ex.Message;
                ClearTcpInboundDiagnostics("Ошибка при отключении клиента.");
            }
        }
        
        /// <summary>
        /// A session runs in stages: read the endpoint, publish the stream, enable keep-alive, and
        /// wait up to 45 s for a C9 or C0 sync frame. It then derives and registers the controller
        /// address and polls until the connection breaks or Stop runs. Every exit, including the
        /// early returns, passes through the finally block, which unregisters the controller,
        /// clears the shared stream and bootloader flag, closes the socket and records the end
        /// reason.
        /// </summary>
        private async Task HandleClient(TcpClient client)
        {
            if (client == null)
                return;

            string endpoint = "unknown";

            // EVTADOR 2026: КП поддерживает одно клиентское соединение (панель или ПК), не несколько контроллеров подряд
            try
            {
                // RemoteEndPoint can throw once the socket is disposed. The endpoint then stays
                // "unknown"; it is used only in log text and the end reason.
                string? ep = client.Client?.RemoteEndPoint?.ToString();
                if (ep != null)
                    endpoint = ep;
            }
            catch { /* ignore */ }
            Console.WriteLine($"🔌 Подключён клиент: {endpoint}. Обмен данными до отключения или остановки программы.");
            // Wipes the previous session's snapshot, so a new connection never shows an old frame.
            ClearTcpInboundDiagnostics();

            byte? activeController = null;
            NetworkStream? stream = null;
            var sessionSw = Stopwatch.StartNew();
            string? controlSessionEndNote = null;
            bool handshakeCompleted = false;
            bool exchangeLoopEntered = false;

            try
            {
                stream = client.GetStream();
                // Published before sync, but RunBootloaderExclusiveAsync also requires the
                // controller in _activeControllers, which only happens after sync.
                _sessionStream = stream;
                
                // Без таймаута чтения сессии: разрыв — только возврат 0 байт read или исключение (не TimeSpan.Zero в CancelAfter)
                client.ReceiveTimeout = 0;
                client.SendTimeout = 0;
                try
                {
                    // Keep-alive lets the operating system detect a peer that vanished without
                    // closing the connection, since reads here have no timeout. If setting it
                    // fails, the failure is logged and the session continues.
                    client.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        true);
                }
                catch (Exception kaEx)
                {
                    Console.WriteLine($"ℹ️ KeepAlive не установлен: {kaEx.Message}");
                }

                // Первый кадр C9 к ПК может запоздать — ждём до 45 с
                var syncMessage = await WaitForSyncCommand(stream, TimeSpan.FromSeconds(45));
                // WaitForSyncCommand passes no wake delay, so nothing is sent to a silent peer
                // during this wait. After 45 s the session ends through the finally block, and the
                // listener accepts again.
                if (syncMessage == null)
                {
                    controlSessionEndNote = $"Таймаут синхрокоманды от {endpoint}";
                    Console.WriteLine($"❌ {controlSessionEndNote}");
                    return;
                }

                // Marks that a sync frame arrived. This flag and exchangeLoopEntered end up in the
                // session-end reason to show how far the session got.
                handshakeCompleted = true;
                
                // Извлекаем ID контроллера из синхры
                activeController = ExtractControllerIdFromSync(syncMessage);
                if (!activeController.HasValue)
                {
                    controlSessionEndNote = "Не удалось извлечь ID контроллера из синхрокоманды";
                    Console.WriteLine($"❌ {controlSessionEndNote}");
                    return;
                }

                Console.WriteLine($"✅ Контроллер идентифицирован: 0x{activeController.Value:X2} ({activeController.Value})");

                // Эхо статуса первого синхрокадра (201/205) — иначе UI/i118 до опроса C9 видят 255 8000 до Start
                if (syncMessage.Command == 0xC9 && syncMessage.Data != null && syncMessage.Data.Length >= 6)
                {
                    // Only a C9 sync frame with at least 6 data bytes is decoded here; a C0 sync
                    // frame is not treated as status.
                    ProcessStatusData(activeController.Value, syncMessage.Data);
                }

                // Регистрируем контроллера
                _activeControllers[activeController.Value] = client;
                // The map entry is written first, so IsControllerSessionReady and
                // HasLiveSessionStream turn true before ParkingManager initialises command state
                // for this address.
                _parkingManager?.InitCommandToController(activeController.Value);
                
                // Основной цикл обмена данными — пакет отправляется только после задержки в ParkingManager.
                // Ошибки обмена (таймаут кадра, сбой записи) не завершают сессию: TCP и синхра решают разрыв.
                while (_isRunning)
                {
                    // Set on every pass but read only when building the end reason.
                    exchangeLoopEntered = true;
                    // No cancellation token is used, so Stop cannot interrupt this wait; only the
                    // _isRunning check after it notices Stop.
                    await _streamLock.WaitAsync();
                    try
                    {
                        // Stop may have run while this loop waited for the lock.
                        if (!_isRunning)
                            break;

                        // Очень мелкий пинг: в бутлоадере эхо не читается циклом — иначе ответ ACK/0x25 уедет из потока
                        if (_bootloaderSessionActive)
                        {
                            // The delay runs while the lock is held. continue then releases the
                            // lock in finally and skips the 100 ms pacing delay, so the bootloader
                            // caller can take the lock between these idle passes.
                            await Task.Delay(200);
                            continue;
                        }

                        // When ParkingManager has nothing queued, a plain C9 poll is sent, so the
                        // controller is polled continuously.
                        var nextCommand = _parkingManager.GetNextCommand(activeController.Value);
                        if (nextCommand == null || nextCommand.Length == 0)
                            nextCommand = new byte[] { 0xC9 };

                        // The first byte is the command code. Matching and acknowledgement below
                        // compare against it, not against the whole packet.
                        byte sentCommand = nextCommand[0];
                        await SendBinaryRequest(stream, activeController.Value, nextCommand);
                        
                        // Waits up to 50 s for a frame that FrameMatchesSentCommand accepts for
                        // this command. Non-matching frames read meanwhile are logged and
                        // discarded.
                        var response = await WaitForDataResponse(stream, TimeSpan.FromSeconds(50), sentCommand);
                        // A missing reply never ends the session. Only commands that need
                        // acknowledgement, plus C2 and C8, count a retry; then the loop pauses 500
                        // ms and asks ParkingManager for the next command.
                        if (response == null)
                        {
                            if (ControllerProtocol.CommandsRequiringAck.Contains(sentCommand) || sentCommand == 0xC2 || sentCommand == 0xC8)
                                _parkingManager?.IncrementCommandRetry(activeController.Value);
                            await Task.Delay(500);
                            continue;
                        }

                        // For a command in CommandsRequiringAck, three replies count as
                        // acknowledgement: FF CB whose first data byte echoes the command, any C9
                        // status, or a frame with the same code. For example, after sending X, a
                        // CB reply with data [X] acknowledges it, while a CB reply with data [Y]
                        // counts a retry.
                        if (ControllerProtocol.CommandsRequiringAck.Contains(sentCommand))
                        {
                            if ((response.Command == 0xCB && response.Data != null && response.Data.Length > 0 && response.Data[0] == sentCommand)
                                || response.Command == 0xC9 || response.Command == sentCommand)
                                _parkingManager?.MarkCommandAcknowledged(activeController.Value);
                            else
                                _parkingManager?.IncrementCommandRetry(activeController.Value);
                        }
                        else if (sentCommand == 0xC2 || sentCommand == 0xC8 || IsTabloCommandFromPc(sentCommand))
                        {
                            // C8 (перезагрузка): контроллер уже перезагружен — ответа нет; снимаем режим команды, как для C9
                            _parkingManager?.MarkCommandAcknowledged(activeController.Value);
                        }

                        // Every matched reply is decoded after the acknowledgement step. C2, C8
                        // and the display commands CB, CC and CE were marked acknowledged above by
                        // any matched reply.
                        ProcessResponseBasedOnCommand(sentCommand, activeController.Value, response);
                    }
                    catch (IOException ioEx)
                    {
                        // An IOException means the connection is gone; this includes the one
                        // raised when a read returns 0 bytes. break leaves the loop, and the
                        // finally block below still releases the lock first.
                        controlSessionEndNote = $"Удалённая сторона закрыла TCP во время обмена (IOException): {FormatTcpDisconnectDetail(ioEx)}";
                        Console.WriteLine($"📴 Клиент {endpoint} отключился (разрыв связи).");
                        break;
                    }
                    catch (ObjectDisposedException ex)
                    {
                        controlSessionEndNote = $"Сокет закрыт (ObjectDisposedException): {ex.Message}";
                        Console.WriteLine($"📴 Клиент {endpoint}: сокет уже закрыт.");
                        break;
                    }
                    catch (Exception innerEx)
                    {
                        // Any other exception keeps the session alive. The error is logged while
                        // running, and the loop pauses 500 ms and tries again with the next
                        // command.
                        if (_isRunning)
                            Console.WriteLine($"⚠️ Ошибка в цикле обмена (сессия сохраняется): {innerEx.GetType().Name}: {innerEx.Message}");
                        await Task.Delay(500);
                        continue;
                    }
                    finally
                    {
                        _streamLock.Release();
                    }
                    
                    // Pacing between cycles. The continue paths skip it and use their own delays.
                    await Task.Delay(100);
                }
                
                // Reached without a note only when the loop condition turned false, normally
                // because Stop cleared _isRunning.
                if (controlSessionEndNote == null)
                {
                    controlSessionEndNote = _isRunning
                        ? "Цикл обмена завершён без IOException (редко)"
                        : "Цикл обмена завершён: остановка TCP-сервера";
                }
            }
            catch (Exception ex)
            {
                // ??= keeps a more specific note that was set before the exception.
                controlSessionEndNote ??= $"Исключение в HandleClient: {ex.GetType().Name}: {ex.Message}";
                Console.WriteLine($"💥 Ошибка при работе с клиентом {endpoint}: {ex.Message}");
            }
            finally
            {
                // Удаляем контроллера из активных
                if (activeController.HasValue)
                {
                    // Uses the address captured at sync. ParkingManager is then told to clear the
                    // command queue for that address.
                    _activeControllers.TryRemove(activeController.Value, out _);
                    _parkingManager?.ClearCommandQueue(activeController.Value);
                }

                // The shared field is cleared only if it still holds this session's stream, so an
                // older session's cleanup never wipes a newer session's stream.
                if (ReferenceEquals(_sessionStream, stream))
                    _sessionStream = null;
                // Clearing the flag here means a keepPaused bootloader caller that never reset it
                // cannot leave the next session idle.
                _bootloaderSessionActive = false;

                _currentClient = null;
                
                try 
                { 
                    // Both closes share one try, so an exception while closing the stream skips
                    // closing the client.
                    stream?.Close(); 
                    client?.Close(); 
                } 
                catch { /* игнорируем ошибки при закрытии */ }
                
                string endNote = controlSessionEndNote ?? "Стандартное закрытие сессии (смотрите консоль сервера при подключении).";
                _lastSessionEndedUtcIso = DateTime.UtcNow.ToString("o");
                // For example, a peer that connects and never sends a sync frame yields the
                // timeout note, its endpoint, t=45.0s, handshake=False and exchangeLoop=False.
                _lastSessionEndReason = $"{endNote} | endpoint={endpoint} | t={sessionSw.Elapsed.TotalSeconds:F1}s | handshake={handshakeCompleted} | exchangeLoop={exchangeLoopEntered}";
                // The snapshot is wiped after the reason is stored, so the diagnostic JSON shows
                // no frame for a closed connection.
                ClearTcpInboundDiagnostics("TCP-сессия закрыта; ожидайте подключение контроллера.");
                Console.WriteLine($"📴 Соединение закрыто: {endpoint}. Причина: {endNote}. Ожидание следующего клиента...");
            }
        }

        /// <summary>Подробная причина разрыва TCP (детали SocketException, полная цепочка inner exceptions).</summary>
        private static string FormatTcpDisconnectDetail(Exception ex)
        {
            // The top exception's type and message come first. Then one SocketError entry is added
            // for each SocketException found while walking the inner-exception chain, starting
            // with ex itself. For example, an IOException wrapping a SocketException with
            // ConnectionReset yields "IOException: message | SocketError=ConnectionReset".
            var parts = new List<string> { ex.GetType().Name + ": " + ex.Message };
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException se)
                    parts.Add($"SocketError={se.SocketErrorCode}");
            }

            return string.Join(" | ", parts);
        }

        /// <summary>SocketException с таймаутом/аборт во время ожидания байтов — не «обрыв сессии»; подождать и читать снова.</summary>
        private static bool IsBenignCancellationDuringTcpRead(Exception ex)
        {
            // True when the exception or any inner exception is a SocketException with TimedOut,
            // OperationAborted or WouldBlock. The read loop treats these as "no data yet" after
            // its short cancelled read slices.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException se && (
                        se.SocketErrorCode == SocketError.TimedOut
                        || se.SocketErrorCode == SocketError.OperationAborted
                        || se.SocketErrorCode == SocketError.WouldBlock))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Passes no command to match and no wake delay, so only a C9 or C0 frame ends this wait
        /// and nothing is sent meanwhile. The last argument is the address a wake poll would use.
        /// </summary>
        private Task<ProtocolMessage?> WaitForSyncCommand(NetworkStream stream, TimeSpan timeout)
            => WaitForProtocolFrameAsync(stream, timeout, null, null, 0xA0);

        /// <summary>
        /// Replies are matched against sentCommand; again no wake poll is sent.
        /// </summary>
        private Task<ProtocolMessage?> WaitForDataResponse(NetworkStream stream, TimeSpan timeout, byte sentCommand)
            => WaitForProtocolFrameAsync(stream, timeout, sentCommand, null, 0xA0);

        /// <summary>
        /// Кадры до синхры с ПК (192.168.3.151); ответы MCNIOPT — 227 + 191 + 150 и т.п. Короткий шаг чтения — иначе кванты ~79 мс и таймаут 27 с ложно без буфера.
        /// Стабильные версии заголовка: полный со смещением 5 и со смещением 7 — здесь оба слота проверяются как у current FoundFFCRC2.
        /// </summary>
        private async Task<ProtocolMessage?> WaitForProtocolFrameAsync(
            NetworkStream stream,
            TimeSpan timeout,
            byte? matchSentCommand,
            TimeSpan? sendC9WakeAfter,
            byte wakeControllerId)
        {
            // acc collects bytes across reads for this one wait only. Because it is local, bytes
            // left after a returned frame are not carried into the next wait. scratch bounds a
            // single read, not a frame.
            var acc = new List<byte>();
            var scratch = new byte[MaxLegacyPayloadBytes];
            // The deadline uses local time and the wake timing uses UTC; each is compared only
            // with its own clock.
            var deadline = DateTime.Now.Add(timeout);
            var waitStarted = DateTime.UtcNow;
            bool wakeSent = false;
            // Длинное окно ожидания синхры 0xC9/0xC0 (например 45 с после TCP accept): тихий ПК на 192.168.3.151
            // иначе уходит без единого кадра — один раз шлём обычный 0xC9 (та же форма, что ParkingManager),
            // запас относительно пришедшего позже кадра < дедлайн.
            TimeSpan? effectiveWake = sendC9WakeAfter;
            // A wake delay not shorter than the whole timeout is pulled in to a quarter of the
            // timeout, but no less than 500 ms. For example, a 45 s timeout with a 60 s wake delay
            // sends the probe after 11.25 s, and a 1 s timeout gives 500 ms.
            if (effectiveWake.HasValue && effectiveWake.Value >= timeout)
            {
                // Типично T есть, но опроса C9 с ПК ещё не было — шлём один пробный фрейм до конца окна
                effectiveWake = TimeSpan.FromMilliseconds(Math.Max(500, timeout.TotalMilliseconds / 4.0));
            }
            try
            {
                while (DateTime.Now < deadline)
                {
                    // Rounded down to whole milliseconds, so the loop ends when less than one
                    // millisecond remains.
                    int remainingMs = (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds);
                    if (remainingMs == 0)
                        break;

                    // The probe is sent at most once per wait, and a failed send is only logged.
                    if (!wakeSent && effectiveWake.HasValue
                        && (DateTime.UtcNow - waitStarted) >= effectiveWake.Value)
                    {
                        wakeSent = true;
                        try
                        {
                            Console.WriteLine(
                                $"ℹ️ Нет принятого кадра за {effectiveWake.Value.TotalSeconds:F1} с — отправляем опрос C9 (адрес 0x{wakeControllerId:X2}). " +
                                "Типично для устройства, которое после TCP ждёт первой команды от программы.");
                            await SendBinaryRequest(stream, wakeControllerId, new byte[] { 0xC9 });
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"⚠️ Пробный опрос C9 не отправлен: {ex.Message}");
                        }
                    }

                    // A cancelled read slice surfaces either as OperationCanceledException, which
                    // is swallowed just below, or as an IOException wrapping OperationAborted,
                    // which the filter after it catches. Both lead to another read.
                    try
                    {
                        using var readCts = new CancellationTokenSource();
                        // Each read is limited to 300 ms or the remaining time, whichever is
                        // smaller, so the loop keeps returning to check the deadline and the wake
                        // timer. With 120 ms left, the slice is 120 ms.
                        readCts.CancelAfter(Math.Min(300, remainingMs));
                        try
                        {
                            // A return of 0 means the peer closed the connection. The IOException
                            // thrown for it holds no SocketException, so the benign filter lets it
                            // through and the outer catch rethrows it to HandleClient.
                            int n = await stream.ReadAsync(scratch, 0, scratch.Length, readCts.Token);
                            if (n == 0)
                                throw new IOException(
                                    "Удалённая сторона закрыла TCP (чтение вернуло 0 байт — FIN/сброс или контроллер закрыл сокет до отправки данных). Не всегда ошибка кадра — проверьте шлюз/питание/прошивку.");

                            if (n > 0)
                            {
                                for (int i = 0; i < n; i++)
                                    acc.Add(scratch[i]);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Короткий CancelAfter — повторяем до дедлайна
                        }
                    }
                    catch (IOException ex) when (IsBenignCancellationDuringTcpRead(ex))
                    {
                        // Короткая пауза чтения (OperationAborted в .NET) — не обрыв связи, повторяем чтение
                        continue;
                    }

                    // Caps memory when nothing parses: above 49,152 bytes the oldest bytes are
                    // dropped so that the newest 24,576 remain.
                    if (acc.Count > 48 * 1024)
                    {
                        Console.WriteLine("⚠️ Буфер приёма TCP слишком большой — обрезаем старые байты");
                        acc.RemoveRange(0, acc.Count - 24 * 1024);
                    }

                    // Перед разбором: сброс шума и кадр после FF CB 02 (в т.ч. C9, который иначе можно принять за ответ на 02)
                    NormalizeHeadForSyncParsing(acc);
                    // During the sync wait, the buffer is cut to the first FF C9 or FF C0. While
                    // waiting for a reply, it is cut to the first frame start relevant to the sent
                    // command. Both only drop bytes before that point and leave the buffer
                    // unchanged when none is found.
                    if (matchSentCommand == null)
                    {
                        // Пока ждём синхру: буфер сдвигается к первому FF C9 / FF C0
                        ResyncBufferToHandshakeLegacyStart(acc);
                    }
                    else
                        ResyncBufferForPendingCommandResponse(acc, matchSentCommand.Value);

                    int drainBurst = 0;
                    while (acc.Count >= 5)
                    {
                        // The list is copied to an array on each pass because the parsers take
                        // arrays, so the cost grows with the buffer.
                        byte[] raw = acc.ToArray();
                        // Parsing stops when no complete frame is found or consumed is not
                        // positive; the remaining bytes wait for the next read. consumed counts
                        // from the start of the buffer, so bytes skipped before the frame are
                        // removed with it.
                        if (!TryParseFirstFrameInBuffer(raw, raw.Length, out var msg, out int consumed) || consumed <= 0 || msg == null)
                            break;

                        // Разбор множества кадров подряд нагружает CPU — периодически уступаем поток
                        if ((++drainBurst & 63) == 0)
                            await Task.Yield();

                        // Recorded as the last inbound frame even if it is then skipped as noise
                        // or as a non-match.
                        byte[] rawParsed = raw.AsSpan(0, consumed).ToArray();
                        RecordInboundParse(rawParsed, rawParsed.Length, msg);
                        acc.RemoveRange(0, consumed);

                        // With no command to match, every parsed frame passes this test, and the
                        // sync filter below narrows it to C9 and C0.
                        bool isMatch = !matchSentCommand.HasValue
                            || FrameMatchesSentCommand(msg, matchSentCommand.Value);

                        // While waiting for sync, display-noise frames and any command other than
                        // C9 or C0 are discarded. Parsing then continues with the next frame in
                        // the buffer.
                        if (isMatch && !matchSentCommand.HasValue)
                        {
                            // Пока ждём синхру: кадры табло FF C6 (04→06) не C9/BE — пропускаем, ждём следующий кадр
                            if (msg.InboundUartTabloNoise || (msg.Command != 0xC9 && msg.Command != 0xC0))
                            {
                                Console.WriteLine(msg.InboundUartTabloNoise
                                    ? $"↪ Пропуск UART-табло cmd=0x{msg.Command:X2} при ожидании синхро"
                                    : $"↪ Пропуск кадра cmd=0x{msg.Command:X2} при ожидании синхро (нужен C9 или C0)");
                                continue;
                            }
                        }

                        // A parsed frame that does not answer the sent command is dropped for
                        // good; it is not passed on anywhere.
                        if (!isMatch)
                        {
                            Console.WriteLine($"↪ Пропуск кадра cmd=0x{msg.Command:X2} ({msg.Data?.Length ?? 0} б данных)" +
                                (matchSentCommand.HasValue ? $", ждём ответ на опрос 0x{matchSentCommand.Value:X2}" : ""));
                            continue;
                        }

                        Console.WriteLine($"✅ Принят кадр как ответ цикла: cmd=0x{msg.Command:X2}, данных {msg.Data?.Length ?? 0} б");
                        // The first accepted frame ends the wait, even if more complete frames are
                        // still in acc.
                        return msg;
                    }

                    // A pause of 1 to 5 ms between reads.
                    await Task.Delay(Math.Min(5, Math.Max(1, remainingMs)));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // A socket closed by DisconnectCurrentClient ends the session in HandleClient.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures end the wait early and fall through to the timeout path, so the
                // caller gets null exactly as on a timeout.
                Console.WriteLine($"❌ Ошибка приёма TCP: {ex.Message}");
            }

            LogInboundBufferOnTcpTimeout(acc, matchSentCommand);
            Console.WriteLine(matchSentCommand.HasValue
                ? $"⏱ Таймаут ожидания кадра на 0x{matchSentCommand.Value:X2}"
                : "⏱ Таймаут ожидания первого кадра");
            return null;
        }

        /// <summary>После таймаута провода без принятого кадра — в лог консоли шлюза, что было во входящем буфере (отладка scan C0/C4).</summary>
        private static void LogInboundBufferOnTcpTimeout(List<byte> acc, byte? matchSentCommand)
        {
            // Dumps at most 160 buffered bytes as hex, so a timeout shows what arrived without
            // parsing. An empty buffer logs nothing.
            if (acc is not { Count: > 0 })
                return;

            int show = Math.Min(acc.Count, 160);
            var sb = new StringBuilder(show * 3);
            for (int i = 0; i < show; i++)
                sb.AppendFormat("{0:X2} ", acc[i]);
            if (acc.Count > show)
                sb.Append("...");

            string ctx = matchSentCommand.HasValue
                ? $"ответ на 0x{matchSentCommand.Value:X2}"
                : "первый кадр";
            Console.WriteLine(
                $"⚠️ Таймаут ({ctx}), в буфере TCP {acc.Count} байт (первые {show}): {sb.ToString().TrimEnd()}");
        }
        
        /// <summary>Только шум до FC/FF. Не удалять FF C8 00 (EOT после 0x75) — иначе сесия C0/scan, FF C7, F2 в /response рвётся.</summary>
        private static void NormalizeHeadForSyncParsing(List<byte> acc)
        {
            // First drops every leading byte that is neither FC nor FF, then drops leading FC
            // bytes that are not followed by FF. For example, 00 12 FC FC FF C9 becomes FC FC FF
            // C9 and then FC FF C9. A leading FF is never removed here. The guard limits the
            // second loop to 8192 removals.
            TrimLeadingNonSync(acc);
            int guard = 0;
            while (acc.Count >= 2 && acc[0] == 0xFC && acc[1] != 0xFF && guard++ < MaxLegacyPayloadBytes)
                acc.RemoveAt(0);
        }

        /// <summary>
        /// Ожидание первого кадра: только FF C9 / FF C0 с МК.
        /// </summary>
        private static void ResyncBufferToHandshakeLegacyStart(List<byte> acc)
        {
            // Scans for the first FF followed by C9 or C0 and drops everything before it. A buffer
            // with no such pair is left unchanged, so a trailing FF can still pair with the next
            // read. For example, FF C6 a b c d e FF C9 … loses its first 7 bytes.
            if (acc == null || acc.Count < 2)
                return;

            int maxStart = acc.Count - 2;
            for (int i = 0; i <= maxStart; i++)
            {
                if (acc[i] != 0xFF)
                    continue;
                byte cmd = acc[i + 1];
                if (cmd != 0xC9 && cmd != 0xC0)
                    continue;
                if (i > 0)
                {
                    Console.WriteLine($"ℹ️ Синхра: отброшено {i} байт до FF {cmd:X2} (перед ним — в т.ч. кадры табло FF C1/FF C6, не для ПК).");
                    acc.RemoveRange(0, i);
                }
                return;
            }
        }

        /// <summary>
        /// Сдвинуть буфер только к первому "FF cmd" с отправленной командой; для команд с подтверждением и табло — также к FF CB и FF C9.
        /// </summary>
        private static void ResyncBufferForPendingCommandResponse(List<byte> acc, byte sentCommand)
        {
            // Finds the earliest FF followed by the sent command. For display commands, commands
            // needing acknowledgement and C8, an FF CB or FF C9 also counts. Bytes before the
            // earliest hit are dropped; with no hit the buffer is unchanged. For example, after
            // sending CC, a buffered 10-byte FF C1 noise frame ahead of FF CB is dropped.
            if (acc == null || acc.Count < 2)
                return;

            int maxStart = acc.Count - 2;
            int best = int.MaxValue;
            bool tabloFromPc = IsTabloCommandFromPc(sentCommand) || ControllerProtocol.CommandsRequiringAck.Contains(sentCommand) ||
                sentCommand == 0xC8;
            for (int i = 0; i <= maxStart; i++)
            {
                if (acc[i] != 0xFF)
                    continue;
                byte cmd = acc[i + 1];
                if (cmd == sentCommand)
                    best = Math.Min(best, i);
                if (tabloFromPc && cmd == 0xCB)
                    best = Math.Min(best, i);
                if (tabloFromPc && cmd == 0xC9)
                    best = Math.Min(best, i);
            }

            if (best != int.MaxValue && best > 0)
            {
                Console.WriteLine($"ℹ️ Ожидание ответа на 0x{sentCommand:X2}: отброшено {best} байт до FF {acc[best + 1]:X2} (в т.ч. отсев кадров табло перед кадром для ПК).");
                acc.RemoveRange(0, best);
            }
        }
        
        /// <summary>
        /// Sources are tried in order. First comes a nonzero header address stored by a parser,
        /// then the byte after an A0 marker in a C0 payload. Next, 0xA0 for a C9 payload starting
        /// with A0, then the first data byte of any other payload, then the command itself if it
        /// lies in A0..AF, and finally 0xA0. It returns null only for a null message; an exception
        /// also yields 0xA0. For example, a legacy C0 frame with data A0 07 yields 0x07.
        /// </summary>
        private byte? ExtractControllerIdFromSync(ProtocolMessage syncMessage)
        {
            if (syncMessage == null)
                return null;

            try
            {
                if (syncMessage.ParsedControllerAddr is byte pa && pa != 0)
                {
                    Console.WriteLine($"📊 Адрес контроллера из заголовка кадра: 0x{pa:X2}");
                    return pa;
                }

                if (syncMessage.Command == 0xC0 && syncMessage.Data != null
                    && syncMessage.Data.Length >= 2 && syncMessage.Data[0] == 0xA0)
                {
                    // «Привет» по данным: FF C0 [A0] [ДИПНОМ]. Иначе fallback d[0] даёт всегда A0.
                    byte hi = syncMessage.Data[1];
                    Console.WriteLine($"📊 ID контроллера из синхры C0 (после маркера A0): 0x{hi:X2}");
                    return hi;
                }

                if (syncMessage.Command == 0xC9 && syncMessage.Data != null
                    && syncMessage.Data.Length > 0 && syncMessage.Data[0] == 0xA0)
                {
                    Console.WriteLine("ℹ️ C9 с префиксом A0 в данных — для ID ожидается кадр FF C0 ранее, иначе 0xA0");
                    return 0xA0;
                }

                if (syncMessage.Data != null && syncMessage.Data.Length > 0)
                {
                    byte controllerId = syncMessage.Data[0];
                    Console.WriteLine($"📊 Извлечен ID контроллера из данных: 0x{controllerId:X2}");
                    return controllerId;
                }
                
                if (syncMessage.Command >= 0xA0 && syncMessage.Command <= 0xAF)
                {
                    Console.WriteLine($"📊 ID контроллера из команды: 0x{syncMessage.Command:X2}");
                    return syncMessage.Command;
                }
                
                if (syncMessage.Command == 0xC2)
                {
                    Console.WriteLine("ℹ️ Используем стандартный ID для команды C2");
                    return 0xA0;
                }
                
                Console.WriteLine($"ℹ️ Не удалось извлечь ID из команды 0x{syncMessage.Command:X2}");
                return 0xA0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка извлечения ID контроллера: {ex.Message}");
                return 0xA0;
            }
        }

        /// <summary>Контроллер подключён по TCP и была успешная синхра (запись в _activeControllers). Панель обновляется с опросом C9 на оборудование.</summary>
        public bool IsControllerSessionReady(byte controllerId)
        {
            // True only between a successful sync for this address and the session's cleanup. A
            // raw connection without sync reports false.
            return _activeControllers.ContainsKey(controllerId);
        }
        
        /// <summary>
        /// A null stream only logs and returns without sending. An empty command becomes a single
        /// C9 poll. The write itself takes no lock, so callers that share the stream must hold
        /// _streamLock around it.
        /// </summary>
        private async Task SendBinaryRequest(NetworkStream stream, byte controllerId, byte[] command)
        {
            if (stream == null)
            {
                Console.WriteLine("❌ Ошибка: поток не инициализирован");
                return;
            }
            
            try
            {
                if (command == null || command.Length == 0)
                {
                    // Если команда не передана, используем команду по умолчанию
                    Console.WriteLine($"⚠️ Пустая команда, используем команду по умолчанию");
                    command = new byte[] { 0xC9 }; // Команда запроса состояния
                }
                
                byte[] packet = CreatePacket(command, controllerId);
                
                // No cancellation token is used, so the write either completes or throws.
                // IOException or ObjectDisposedException goes back to the caller and ends the
                // session there.
                await stream.WriteAsync(packet, 0, packet.Length);
                
                Console.WriteLine($"📤 Отправлен запрос к 0x{controllerId:X2}: " +
                                 $"Команда: 0x{command[0]:X2}, " +
                                 $"Длина пакета: {packet.Length} байт");

                // The remaining branches only log a decoded layout for known packet shapes and
                // return early; they do not change what was sent. A packet that matches none of
                // them, such as the old FC FF form, gets only the summary line above.
                if (command[0] == 0xC5)
                {
                    Console.WriteLine($"   TX кадр C5 (UART 8 б по таблице): {BitConverter.ToString(packet)} — FF [адр] A9 C5 [реле] [ст/резерв] CRC");
                    return;
                }
                if (command[0] == 0xC4)
                {
                    Console.WriteLine($"   TX кадр C4 (UART 8 б): {BitConverter.ToString(packet)} — FF [адр] A9 C4 [пост] [1 откр / 2 закр] CRC");
                    return;
                }
                if (command[0] == 0xCF && packet.Length == 8)
                {
                    Console.WriteLine($"   TX кадр CF уборка (UART 8 б): {BitConverter.ToString(packet)} — FF [адр] A9 CF [пост] [1 выкл / 2 вкл] CRC");
                    return;
                }
                if (command[0] == 0xC1 && packet.Length == 22)
                {
                    Console.WriteLine($"   TX кадр C1 (UART 22 б): {BitConverter.ToString(packet)} — FF [адр] A9 C1 [16 полей петель] CRC");
                    return;
                }
                if (command[0] == 0xC3 && packet.Length == 30)
                {
                    Console.WriteLine($"   TX кадр C3 (UART {packet.Length} б): {BitConverter.ToString(packet)} — FF [адр] A9 C3 [24 б конфиг] CRC");
                    return;
                }
                if (command[0] == 0xC2 && packet.Length == 6)
                {
                    Console.WriteLine($"   TX кадр C2 (UART 6 б): {BitConverter.ToString(packet)} — FF [адр] A9 C2 CRC (чтение конфигурации)");
                    return;
                }
                if (command[0] == 0xC8 && packet.Length == 6)
                {
                    Console.WriteLine($"   TX кадр C8 перезагрузка (UART 6 б): {BitConverter.ToString(packet)} — FF [адр] A9 C8 CRC");
                    return;
                }
                if (command[0] == 0xCC && packet.Length == 6)
                {
                    Console.WriteLine($"   TX кадр CC скан. табlo (UART 6 б): {BitConverter.ToString(packet)} — FF [адр] A9 CC CRC");
                    return;
                }
                if (command[0] == 0xCE && packet.Length == 8)
                {
                    Console.WriteLine($"   TX кадр CE сброс строки табlo (UART 8 б): {BitConverter.ToString(packet)} — FF [adr] A9 CE [адр строки] CRC");
                    return;
                }
                if (command[0] == 0xCE && packet.Length == 6)
                {
                    Console.WriteLine($"   TX кадр CE сброс табlo (UART 6 б): {BitConverter.ToString(packet)} — FF [адр] A9 CE CRC");
                    return;
                }
                if (command[0] == 0xCB && packet.Length == 9)
                {
                    Console.WriteLine($"   TX кадр CB строка табlo (UART 9 б): {BitConverter.ToString(packet)} — FF [adr] A9 CB [адр строки] [post1] [post2] CRC");
                    return;
                }
                if (command[0] == 0xC0 && packet.Length == 8)
                {
                    Console.WriteLine($"   TX кадр C0 обнуление петли (UART 8 б): {BitConverter.ToString(packet)} — FF [адр] A9 C0 [ДИП] [3|4=петля] CRC");
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // A socket closed by DisconnectCurrentClient ends the session in HandleClient.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failed send is not reported to the caller.
                Console.WriteLine($"❌ Ошибка отправки запроса контроллеру: {ex.Message}");
            }
        }
        /// <summary>Сброс одной строки табло: FF [адр] A9 CE [адр строки] CRC.</summary>
        public static byte[] BuildTabloRowCeUartPacket(byte controllerId, byte rowAddress)
        {
            // Builds FF, address, A9, CE, the row byte and two CRC bytes: 7 bytes in all.
            byte[] payload = { rowAddress };
            return CreateUartPayloadToController(controllerId, 0xCE, payload, 0, 1);
        }
        /// <summary>Одна строка табло: FF [адр] A9 CB [адр строки] [пост1] [пост2] CRC.</summary>
        public static byte[] BuildTabloRowCbUartPacket(byte controllerId, byte rowAddress, byte post1, byte post2)
        {
            // Builds FF, address, A9, CB, the row, post1, post2 and two CRC bytes: 9 bytes in all.
            // For example, row 2 with posts 5 and 6 puts 02 05 06 after the CB code.
            byte[] payload = { rowAddress, post1, post2 };
            return CreateUartPayloadToController(controllerId, 0xCB, payload, 0, 3);
        }

        /// <summary>UART к контроллеру: FF [адр] A9 код хвост CRC.</summary>
        private static byte[] CreateUartPayloadToController(byte controllerId, byte commandCode, byte[] payload, int payloadOffset, int payloadLength)
        {
            // The frame is 4 header bytes, then payloadLength bytes taken from payload at
            // payloadOffset, then 2 CRC bytes from Crc16Modbus over everything before them,
            // starting at the FF. So C2, C8 and CC frames with no payload are 6 bytes, C1 with 16
            // payload bytes is 22, and C3 with 24 is 30.
            byte[] body = new byte[4 + payloadLength];
            body[0] = 0xFF;
            body[1] = controllerId;
            body[2] = 0xA9;
            body[3] = commandCode;
            Array.Copy(payload, payloadOffset, body, 4, payloadLength);
            byte[] crc = Crc16Modbus.ComputeChecksumBytes(body, 0, body.Length);
            var packet = new byte[body.Length + 2];
            Array.Copy(body, 0, packet, 0, body.Length);
            packet[body.Length] = crc[0];
            packet[body.Length + 1] = crc[1];
            return packet;
        }

        /// <summary>
        /// Слово UART к контроллеру: FF [адр] A9 код [x] [y] CRC (всего 8 байт, CRC по первым 6).
        /// </summary>
        private static byte[] CreateUart8ToController(byte controllerId, byte commandCode, byte param4, byte param5)
        {
            // Same layout as CreateUartPayloadToController with exactly two parameter bytes: 6
            // body bytes plus 2 CRC bytes.
            var body = new byte[6];
            body[0] = 0xFF;
            body[1] = controllerId;
            body[2] = 0xA9;
            body[3] = commandCode;
            body[4] = param4;
            body[5] = param5;

            var crc = Crc16Modbus.ComputeChecksumBytes(body, 0, 6);
            var packet = new byte[8];
            Array.Copy(body, 0, packet, 0, 6);
            packet[6] = crc[0];
            packet[7] = crc[1];
            return packet;
        }

        /// <summary>Светофор C4: от сайта 1 → 1, 2 и 3 → 2, иное → 1.</summary>
        private static byte MapTrafficLightUartOpenClose(byte statusFromWeb)
        {
            // Values 2 and 3 both map to 2; 1, 0 and anything else map to 1. For example, 3
            // becomes 2 and 7 becomes 1.
            return statusFromWeb switch
            {
                1 => 1,
                2 => 2,
                3 => 2,
                _ => 1
            };
        }

        /// <summary>Реле C5: param4 = номер реле, param5 = состояние.</summary>
        private static byte[] CreateRelayControlUartPacket(byte controllerId, byte relayNumber, byte reserveOrState)
            => CreateUart8ToController(controllerId, 0xC5, relayNumber, reserveOrState);

        /// <summary>Светофор C4: на UART 1 или 2; иное → 1.</summary>
        private static byte[] CreateTrafficLightUartPacket(byte controllerId, byte postNumber, byte openOrClose)
        {
            // Values other than 1 and 2 become 1 here as well, whether or not the mapper ran
            // first.
            byte uartState = openOrClose is 1 or 2 ? openOrClose : (byte)1;
            return CreateUart8ToController(controllerId, 0xC4, postNumber, uartState);
        }

        /// <summary>Уборка CF — 8 байт, значение 1 или 2; иное → 2.</summary>
        private static byte[] CreatePostCleanUartPacket(byte controllerId, byte postNumber, byte onOrOff)
        {
            // Unlike the traffic light, an out-of-range value falls back to 2; for example, 0
            // becomes 2.
            byte uartOnOff = onOrOff is 1 or 2 ? onOrOff : (byte)2;
            return CreateUart8ToController(controllerId, 0xCF, postNumber, uartOnOff);
        }
        
        /// <summary>
        /// Picks the frame by the first byte and the exact array length. A known code with an
        /// unexpected length falls through to the old FC FF form. For example, [C1] plus 16 bytes
        /// gives a 22-byte UART frame, but [C1] plus 15 bytes gives an FC FF frame. A single [C9]
        /// poll also ends in the old form: FC FF A0, address, C9, and the CRC, 7 bytes.
        /// </summary>
        private byte[] CreatePacket(byte[] command, byte controllerId)
        {
            // Табло C1: длина кадра 22 при FF A9 C1 — 16 байт после кода
            if (command is { Length: 17 } && command[0] == 0xC1)
                return CreateUartPayloadToController(controllerId, 0xC1, command, 1, 16);

            // Конфигурация: 24 байта — FF cntr A9 C3 body CRC
            if (command is { Length: 25 } && command[0] == 0xC3)
                return CreateUartPayloadToController(controllerId, 0xC3, command, 1, 24);
            
            // Команда C2 - запрос настроек
            if (command is { Length: 1 } && command[0] == 0xC2)
            {
                return CreateUartPayloadToController(controllerId, 0xC2, Array.Empty<byte>(), 0, 0);
            }

            // Команда C8 - перезагрузка контроллера
            if (command is { Length: 1 } && command[0] == 0xC8)
            {
                return CreateUartPayloadToController(controllerId, 0xC8, Array.Empty<byte>(), 0, 0);
            }

            if (command is { Length: 1 } && command[0] == 0xCC)
            {
                return CreateUartPayloadToController(controllerId, 0xCC, Array.Empty<byte>(), 0, 0);
            }

            if (command is { Length: 2 } && command[0] == 0xCE)
            {
                // [CE, row] uses command[1] as its single payload byte, giving the same 7-byte
                // frame as BuildTabloRowCeUartPacket.
                return CreateUartPayloadToController(controllerId, command[0], command, 1, 1);
            }

            if (command is { Length: 1 } && command[0] == 0xCE)
            {
                return CreateUartPayloadToController(controllerId, 0xCE, Array.Empty<byte>(), 0, 0);
            }

            if (command is { Length: 4 } && command[0] == 0xCB)
            {
                // [CB, row, post1, post2] gives the same 9-byte frame as
                // BuildTabloRowCbUartPacket.
                return CreateUartPayloadToController(controllerId, command[0], command, 1, 3);
            }

            // Обнуление петли C0: 8 байт FF ADR A9 C0 [ДИП] [3|4] CRC
            if (command is { Length: 3 } && command[0] == 0xC0)
                return CreateUart8ToController(controllerId, 0xC0, command[1], command[2]);

            // Светофор: статус сайта → 1/2 в кадре, формат 8 б
            if (command is { Length: 3 } && command[0] == 0xC4)
            {
                // command[1] is the post number, and command[2] is the site status, mapped to 1 or
                // 2 on the wire.
                byte wire = MapTrafficLightUartOpenClose(command[2]);
                return CreateTrafficLightUartPacket(controllerId, command[1], wire);
            }

            // Уборка: 8 байт: FF ADR A9 CF n on|off CRC
            if (command is { Length: 3 } && command[0] == 0xCF)
                return CreatePostCleanUartPacket(controllerId, command[1], command[2]);

            // Реле: 8 байт: FF ADR A9 C5 n x CRC
            if (command is { Length: 3 } && command[0] == 0xC5)
                return CreateRelayControlUartPacket(controllerId, command[1], command[2]);

            // === СТАРЫЙ ПРОТОКОЛ (FF FC) ===
            var result = new List<byte>();
            // Old form: FC FF A0 and the address, then either the command with a 2-byte big-endian
            // length and body, a lone command byte, or a single 00 when there is no command.
            result.Add(0xFC);                // Сигнатура
            result.Add(0xFF);                // Разделитель
            
            // Заголовок УЖЕ включает адрес контроллера
            result.Add(0xA0);           // Постоянный байт
            result.Add(controllerId);   // Адрес контроллера
            
            // Тело сообщения
            if (command != null && command.Length > 1)
            {
                byte cmd = command[0];
                int extraLen = command.Length - 1;
                // Keeping extraLen at most 65533 lets wireL = extraLen + 2 fit a ushort. For
                // example, [10, a, b, c] has extraLen 3 and wireL 5, written as 00 05 before the
                // three body bytes.
                if (extraLen > 65533)
                    throw new ArgumentException("Слишком длинное тело команды");

                ushort wireL = (ushort)(extraLen + 2);
                result.Add(cmd);
                result.Add((byte)(wireL >> 8));
                result.Add((byte)wireL);

                for (int i = 1; i < command.Length; i++)
                {
                    result.Add(command[i]);
                }
            }
            else if (command != null && command.Length == 1)
            {
                result.Add(command[0]);
            }
            else
            {
                // Reached only for a null or empty command array.
                result.Add(0x00);
            }
            
            // Расчет контрольной суммы
            int fcIndex = result.IndexOf(0xFC);
            int crcStart = fcIndex >= 0 ? fcIndex + 1 : 1;
            int crcSpanLen = result.Count - crcStart;
            byte[] crc = Crc16Modbus.ComputeChecksumBytes(result.ToArray(), crcStart, crcSpanLen);
            // The CRC bytes are appended in the order ComputeChecksumBytes returns them.
            result.AddRange(crc);
            
            return result.ToArray();
        }
        
        /// <summary>
        /// Tries each FC FF position in turn and returns the first frame TryParseAfterFcFf accepts,
        /// then falls back to the legacy FF parser. Unlike TryParseFirstFrameInBuffer, it reports
        /// no consumed length, and it rejects anything under 7 bytes.
        /// </summary>
        private ProtocolMessage? ParsePacket(byte[] buffer, int length)
        {
            if (buffer == null || length < 7)
            {
                Console.WriteLine($"Слишком короткий пакет: {length} байт");
                return null;
            }

            // 1) Сначала ищем кадр с заголовком FC FF.
            for (int i = 0; i <= length - 2; i++)
            {
                if (buffer[i] != 0xFC || buffer[i + 1] != 0xFF)
                    continue;
                if (!TryParseAfterFcFf(buffer, length, i, out var fcFrame, out _))
                    continue;
                if (fcFrame == null)
                    continue;
                return fcFrame;
            }

            // 2) Затем устаревший разбор по первому FF.
            Console.WriteLine("⚠️ Кадр с FC FF не удалось разобрать, пробуем устаревший разбор по первому 0xFF");
            ProtocolMessage? full;
            if (TryParseLegacyFfOnly(buffer, length, out full, out _))
            {
                return full;
            }

            return null;
        }

        /// <summary>2026: разбор с позиции FC FF; см. <c>docs/EVTADOR_2026_protocol_reference.md</c> §1.4. Два кандидата длины (BE/LE), длина с учётом и без учёта 2 байт. Возвращает число байт, потреблённых от позиции FC.</summary>
        private bool TryParseAfterFcFf(
            byte[] buffer,
            int length,
            int fc,
            out ProtocolMessage? parsed,
            out int bytesConsumedFromFc)
        {
            // Expected layout: FC FF, a second signature byte, address, command, two length bytes,
            // data, then the CRC low byte first. Four readings are tried in order: big-endian as
            // the data length, big-endian minus 2, little-endian, little-endian minus 2. The first
            // whose CRC, computed from the FF over 6 + dataLen bytes, matches wins. If none fits,
            // the 7-byte short frame is tried.
            parsed = null;
            bytesConsumedFromFc = 0;
            if (fc + 7 > length)
                return false;

            byte secondSignature = buffer[fc + 2]; // вторая сигнатура (0xA0)
            byte addr = buffer[fc + 3];
            byte cmd = buffer[fc + 4];
            // A wrong second signature is only logged; the frame can still be accepted if its CRC
            // matches.
            if (secondSignature != 0xA0)
                Console.WriteLine($"⚠️ Кадр FC FF: второй заголовочный байт 0x{secondSignature:X2}, ожидается БСР 0x{0xA0:X2}");

            // Поле Len: пробуем big-endian и little-endian
            ushort dlBe = (ushort)((buffer[fc + 5] << 8) | buffer[fc + 6]);
            // For example, length bytes 00 05 read as 5 big-endian and 1280 little-endian. The
            // readings then give data lengths 5, 3, 1280 and 1278, and each fits only if the
            // buffer is long enough.
            ushort dlLe = (ushort)((buffer[fc + 5] & 0xFF) | (buffer[fc + 6] << 8));
            foreach ((string name, ushort dl) in new[] { ("BE", dlBe), ("LE", dlLe) })
            {
                foreach ((string modeTag, bool incl) in new[] { ("raw", false), ("incl", true) })
                {
                    int dataLen;
                    if (incl)
                    {
                        // In the minus-2 readings, a length field below 2 cannot describe any data
                        // and is skipped.
                        if (dl < 2)
                            continue;
                        dataLen = dl - 2;
                    }
                    else
                    {
                        dataLen = dl;
                    }

                    // The 65534 bound keeps offsets small; the real limit is the received length,
                    // checked next.
                    if (dataLen < 0 || dataLen > 65534)
                        continue;

                    int dataStart = fc + 7;
                    int crcOffset = dataStart + dataLen;
                    // A reading whose CRC would lie past the received bytes is skipped, so a frame
                    // still arriving is not accepted under that reading.
                    if (crcOffset < 0 || crcOffset + 2 > length)
                        continue;
                    if (dataStart > length)
                        continue;

                    ushort rx = (ushort)(buffer[crcOffset] | (buffer[crcOffset + 1] << 8));
                    int crcSpanLength = 6 + dataLen;
                    // Example: FC FF A0 05 C9 00 02 d1 d2 under the first reading has dataLen 2
                    // and expects the CRC at fc+9 and fc+10. That CRC is computed over the 8 bytes
                    // FF A0 05 C9 00 02 d1 d2.
                    ushort calc = Crc16Modbus.ComputeChecksum(buffer, fc + 1, crcSpanLength);
                    if (rx == calc)
                    {
                        var body = dataLen > 0 ? new byte[dataLen] : Array.Empty<byte>();
                        if (dataLen > 0)
                            Array.Copy(buffer, dataStart, body, 0, dataLen);
                        // Counted from the FC through the CRC; the caller adds the FC's own
                        // position.
                        bytesConsumedFromFc = (crcOffset + 2) - fc;
                        Console.WriteLine($"✅ Полный кадр (FC FF, длина {name} {modeTag}): БСР 0x{secondSignature:X2}, адр контр. 0x{addr:X2}, cmd=0x{cmd:X2}, данных {dataLen}");
                        parsed = new ProtocolMessage
                        {
                            Command = cmd,
                            Data = body,
                            Checksum = rx,
                            ParsedControllerAddr = addr
                        };
                        return true;
                    }
                }
            }

            // A short frame is FC, then FF, signature, address and command, followed directly by a
            // CRC over those four bytes. It consumes 7 bytes and carries no data.
            ushort? shortCrc = ComputeShortFrameCrc(buffer, fc, length);
            if (shortCrc != null)
            {
                bytesConsumedFromFc = 7;
                Console.WriteLine($"✅ Короткий кадр (FC FF): БСР 0x{secondSignature:X2}, адр контр. 0x{addr:X2}, cmd=0x{cmd:X2}, без тела данных");
                parsed = new ProtocolMessage
                {
                    Command = cmd,
                    Data = Array.Empty<byte>(),
                    Checksum = (ushort)shortCrc,
                    ParsedControllerAddr = addr
                };
                return true;
            }

            Console.WriteLine($"⚠️ Смещение FC={fc}: не подошёл ни длинный (BE/LE длины), ни короткий CRC (БСР м.б.=0x{secondSignature:X2}, adr=0x{addr:X2}, Len BE={dlBe} LE={dlLe})");
            return false;
        }

        /// <summary>
        /// Reads the received CRC low byte first from fc+5 and fc+6. It returns that value when it
        /// equals the CRC of the four bytes starting at fc+1, and returns null otherwise or when
        /// fewer than 7 bytes are available.
        /// </summary>
        private static ushort? ComputeShortFrameCrc(byte[] buffer, int fc, int length)
        {
            if (fc + 7 > length)
                return null;
            ushort rx = (ushort)(buffer[fc + 5] | (buffer[fc + 6] << 8));
            var calc = Crc16Modbus.ComputeChecksum(buffer, fc + 1, 4);
            return rx == calc ? rx : null;
        }

        /// <summary>Шум UART табло к ПК: <c>FF C1 …</c> (10 б), <c>FF C6 … CRC</c> (7 б), <c>FF C0 … FD</c> (5 б). Проверка CRC16.</summary>
        private static bool TryParseUartTabloNoiseFrame(
            byte[] buffer,
            int length,
            int shift,
            out ProtocolMessage? message,
            out int consumedFromBufferStart)
        {
            // Recognises three shapes at shift. FF C1 has 6 more bytes and a CRC over the first 8,
            // 10 bytes in all. FF C6 has 3 more bytes and a CRC over the first 5, 7 bytes in all.
            // FF C0 x x FD has no CRC, 5 bytes in all. consumedFromBufferStart includes shift, so
            // bytes before the FF go with the frame. Only the command is kept; data is empty.
            message = null;
            consumedFromBufferStart = 0;
            if (shift + 2 > length)
                return false;

            byte cmd = buffer[shift + 1];
            if (cmd == 0xC1 && shift + 10 <= length)
            {
                ushort rx = (ushort)(buffer[shift + 8] | (buffer[shift + 9] << 8));
                ushort calc = Crc16Modbus.ComputeChecksum(buffer, shift, 8);
                // A bad CRC rejects at once without trying the other shapes; the caller then tries
                // the ACK and generic paths.
                if (rx != calc)
                    return false;
                consumedFromBufferStart = shift + 10;
                message = new ProtocolMessage
                {
                    Command = cmd,
                    Data = Array.Empty<byte>(),
                    Checksum = rx,
                    InboundUsedLegacyFfPath = true,
                    InboundUartTabloNoise = true
                };
                return true;
            }

            if (cmd == 0xC6 && shift + 7 <= length)
            {
                ushort rx = (ushort)(buffer[shift + 5] | (buffer[shift + 6] << 8));
                ushort calc = Crc16Modbus.ComputeChecksum(buffer, shift, 5);
                if (rx != calc)
                    return false;
                consumedFromBufferStart = shift + 7;
                message = new ProtocolMessage
                {
                    Command = cmd,
                    Data = Array.Empty<byte>(),
                    Checksum = rx,
                    InboundUsedLegacyFfPath = true,
                    InboundUartTabloNoise = true
                };
                return true;
            }

            // A 5-byte FF C0 ending in FD counts as noise, so during the sync wait it is skipped
            // rather than taken as a C0 sync frame.
            if (cmd == 0xC0 && shift + 5 <= length && buffer[shift + 4] == 0xFD)
            {
                consumedFromBufferStart = shift + 5;
                message = new ProtocolMessage
                {
                    Command = cmd,
                    Data = Array.Empty<byte>(),
                    Checksum = 0,
                    InboundUsedLegacyFfPath = true,
                    InboundUartTabloNoise = true
                };
                return true;
            }

            return false;
        }

        /// <summary>Старый путь: FF cmd L L данные CRC (CRC с позиции FF), а также ACK FF CB и шум табло.</summary>
        private bool TryParseLegacyFfOnly(
            byte[] buffer,
            int length,
            out ProtocolMessage? message,
            out int consumedFromBufferStart)
        {
            // Works only from the first qualifying FF in the buffer and does not search past it.
            // On failure, consumedFromBufferStart stays 0.
            message = null;
            consumedFromBufferStart = 0;
            if (buffer == null || length < 5)
                return false;

            // Первый FF, который не является частью заголовка FC FF A0
            int shift = -1;
            for (int k = 0; k < length; k++)
            {
                if (buffer[k] == 0xFF)
                {
                    // An FF is passed over only when it sits between FC and A0, inside an FC FF A0
                    // header; any other FF, including the first byte, is taken. For FC FF A0 05 FF
                    // C9 …, k=1 is passed over and k=4 is chosen.
                    if (k <= 0 || buffer[k - 1] != 0xFC || k + 1 >= length || buffer[k + 1] != 0xA0)
                    {
                        shift = k;
                        break;
                    }
                }
            }

            if (shift < 0 || shift >= length || buffer[shift] != 0xFF)
                return false;

            // Noise shapes are tried before ACK and generic frames, so a frame matching one of
            // them never reaches the generic parser.
            if (TryParseUartTabloNoiseFrame(buffer, length, shift, out message, out consumedFromBufferStart))
                return true;

            if (length < 6 || shift + 1 >= length)
                return false;

            // Ответ-подтверждение: FF CB .. .. echo CRC2
            if (shift + 7 <= length && buffer[shift + 1] == 0xCB)
            {
                // ACK layout: FF CB, two bytes, the echoed command, then a CRC, low byte first,
                // over the first five bytes. Only the echo byte is kept as data, and
                // acknowledgement matching compares exactly that byte.
                ushort ackRx = (ushort)(buffer[shift + 5] | (buffer[shift + 6] << 8));
                var ackCalc = Crc16Modbus.ComputeChecksum(buffer, shift, 5);
                if (ackRx == ackCalc)
                {
                    consumedFromBufferStart = shift + 7;
                    message = new ProtocolMessage
                    {
                        Command = 0xCB,
                        Data = new[] { buffer[shift + 4] },
                        Checksum = ackRx,
                        InboundUsedLegacyFfPath = true
                    };
                    Console.WriteLine($"✅ Успешно разобран пакет ACK (legacy): эхо команды 0x{buffer[shift + 4]:X2}");
                    return true;
                }
            }

            int commandIndex = shift + 1;
            // When FF is followed by A0, the command sits at shift+3 (FF A0 address command);
            // otherwise it comes directly after the FF.
            if (shift + 3 < length && buffer[shift + 1] == 0xA0)
                commandIndex = shift + 3;
            byte cmd = buffer[commandIndex];
            int afterHeader = commandIndex + 1; // L (2 байта) здесь
            // Both length bytes must be present.
            if (afterHeader + 1 >= length)
                return false;

            ushort dBe = (ushort)((buffer[afterHeader] << 8) | (buffer[afterHeader + 1]));
            ushort dLe = (ushort)((buffer[afterHeader] & 0xFF) | (buffer[afterHeader + 1] << 8));
            // Distinct drops the second reading when both are equal, for example for 03 03, so the
            // same length is not tried twice.
            foreach (ushort dl in new[] { dBe, dLe }.Distinct())
            {
                int dataLen;
                // For C2 the length field counts data bytes only and must be 1 to 8192. For other
                // commands, 2 is subtracted first. For example, a non-C2 frame with L = 00 07
                // big-endian has 5 data bytes, while a C2 frame with the same L has 7.
                if (cmd == 0xC2)
                {
                    dataLen = dl;
                    if (dataLen < 1 || dataLen > MaxLegacyPayloadBytes)
                        continue;
                }
                else
                {
                    if (dl < 2)
                        continue;
                    dataLen = dl - 2;
                    if (dataLen > MaxLegacyPayloadBytes)
                        continue;
                }

                int dataStart = afterHeader + 2;
                int crcAt = dataStart + dataLen;
                if (crcAt + 2 > length)
                    continue;

                ushort rx = (ushort)(buffer[crcAt] | (buffer[crcAt + 1] << 8));
                // The CRC spans from the FF through the last data byte, so the header and the
                // length field are included.
                ushort calc = Crc16Modbus.ComputeChecksum(buffer, shift, crcAt - shift);
                if (rx != calc)
                    continue;

                var data = new byte[dataLen];
                if (dataLen > 0)
                    Array.Copy(buffer, dataStart, data, 0, dataLen);
                
                consumedFromBufferStart = crcAt + 2;
                byte? ctrl = null;
                // Only a C0 payload starting with A0 yields a controller address here, taken from
                // the next byte.
                if (cmd == 0xC0 && dataLen >= 2 && data[0] == 0xA0)
                    ctrl = data[1];
                Console.WriteLine($"✅ Успешно разобран пакет (legacy): cmd 0x{cmd:X2}, полезных данных {dataLen} б " +
                                 $"(поле L={dl} 0x{dl:X4}, перебор BE/LE; с МК)");
                message = new ProtocolMessage { Command = cmd, Data = data, Checksum = rx, ParsedControllerAddr = ctrl, InboundUsedLegacyFfPath = true };
                return true;
            }

            return false;
        }

        /// <summary>Сначала кадр FC FF, затем старый одиночный FF-кадр.</summary>
        private bool TryParseFirstFrameInBuffer(byte[] buffer, int length, out ProtocolMessage? message, out int consumedTotal)
        {
            // Every FC FF position is tried before the legacy parser, so a valid FC FF frame later
            // in the buffer wins over an earlier legacy FF frame, and consumedTotal then includes
            // all bytes before it. Buffers under 5 bytes are rejected.
            message = null;
            consumedTotal = 0;
            if (buffer == null || length < 5)
                return false;

            for (int i = 0; i <= length - 2; i++)
            {
                if (buffer[i] != 0xFC || buffer[i + 1] != 0xFF)
                    continue;
                if (TryParseAfterFcFf(buffer, length, i, out var p, out var consumedFromFc) && p != null)
                {
                    message = p;
                    consumedTotal = i + consumedFromFc;
                    return true;
                }
            }

            if (TryParseLegacyFfOnly(buffer, length, out message, out consumedTotal))
                return true;

            return false;
        }
        
        /// <summary>Из буфера: сброс всего шума, пока голова не FC или FF.</summary>
        private static void TrimLeadingNonSync(List<byte> acc)
        {
            // Removes bytes one at a time until the head is FC or FF; a buffer containing neither
            // ends up empty.
            while (acc.Count > 0 && acc[0] != 0xFC && acc[0] != 0xFF)
                acc.RemoveAt(0);
        }

        /// <summary>
        /// These three display commands accept FF CB or C9 replies in both response matching and
        /// buffer resync.
        /// </summary>
        private static bool IsTabloCommandFromPc(byte cmd)
            => cmd == 0xCB || cmd == 0xCC || cmd == 0xCE;

        /// <summary>Подходит ли входящий кадр как ответ на отправленную команду.</summary>
        private static bool FrameMatchesSentCommand(ProtocolMessage msg, byte sentCommand)
        {
            // Rules apply in order. Noise never matches. C8 accepts an FF CB echoing C8, any C9,
            // or a C8 frame. CB accepts an FF CB echoing CB or any C9. CC and CE accept any FF CB
            // or any C9. Other commands needing acknowledgement accept an echoing FF CB, the same
            // command, or any C9. Everything else needs the same command. The special cases come
            // first, so their rules hold even if those codes are also in CommandsRequiringAck.
            if (msg == null)
                return false;
            if (msg.InboundUartTabloNoise)
                return false;
            if (sentCommand == 0xC8)
            {
                if (msg.Command == 0xCB && msg.Data != null && msg.Data.Length > 0 && msg.Data[0] == 0xC8)
                    return true;
                if (msg.Command == 0xC9)
                    return true;
                if (msg.Command == sentCommand)
                    return true;
                return false;
            }
            if (sentCommand == 0xCB)
            {
                if (msg.Command == 0xCB && msg.Data != null && msg.Data.Length > 0 && msg.Data[0] == 0xCB)
                    return true;
                if (msg.Command == 0xC9)
                    return true;
                return false;
            }

            if (sentCommand == 0xCC || sentCommand == 0xCE)
            {
                if (msg.Command == 0xCB)
                    return true;
                if (msg.Command == 0xC9)
                    return true;
                return false;
            }
            if (ControllerProtocol.CommandsRequiringAck.Contains(sentCommand))
            {
                if (msg.Command == 0xCB && msg.Data != null && msg.Data.Length > 0 && msg.Data[0] == sentCommand)
                    return true;
                if (msg.Command == sentCommand)
                    return true;
                if (msg.Command == 0xC9)
                    return true;
                return false;
            }

            return msg.Command == sentCommand;
        }
        
        private void ProcessResponseBasedOnCommand(byte sentCommand, byte controllerId, ProtocolMessage? response)
        {
            if (response == null)
            {
                Console.WriteLine("⚠️ Нет ответа для обработки");
                return;
            }
            
            Console.WriteLine($"📊 Обработка ответа на команду 0x{sentCommand:X2}");
            Console.WriteLine($"📦 Ответ: команда 0x{response.Command:X2}, данных {response.Data?.Length ?? 0} байт");
            
            // A missing payload is treated as empty, so the handlers below never see null.
            byte[] data = response.Data ?? Array.Empty<byte>();

            // Основной C9-статус — полный разбор
            if (response.Command == 0xC9 && data.Length >= 6)
                ProcessStatusData(controllerId, data);

            // A C9 reply of 6 or more bytes is decoded as status above, whatever was sent, so a
            // command answered with a status frame still updates ParkingManager. The switch then
            // adds handling by the sent command; only C2 and unlisted commands do more than log.
            switch (sentCommand)
            {
                case 0xC9:
                    // Обработано в блоке выше
                    Console.WriteLine("🔄 Обработка данных состояния (команда C9)");
                    break;
                    
                case 0xC2:
                    Console.WriteLine("🔄 Обработка настроек (команда C2)");
                    // The reply payload is passed on whatever command the reply carries.
                    ProcessConfigurationData(controllerId, data);
                    break;
                    
                case 0xC0:
                    Console.WriteLine("✅ Команда обнуления датчика выполнена");
                    break;
                    
                case 0xC1:
                    Console.WriteLine("✅ Параметры датчика установлены");
                    break;
                    
                case 0xC3:
                    Console.WriteLine("✅ Настройки контроллера записаны");
                    break;
                    
                case 0xC4:
                    Console.WriteLine("✅ Команда управления светофором выполнена");
                    break;

                case 0xCF:
                    Console.WriteLine("✅ Команда уборки поста (CF) принята контроллером");
                    break;

                case 0xC5:
                    Console.WriteLine("✅ Команда управления реле выполнена");
                    break;

                case 0xCC:
                    Console.WriteLine("✅ Команда сканирования адресов табlo (CC) принята контроллером");
                    break;

                case 0xCE:
                    Console.WriteLine("✅ Команда сброса табlo (CE) принята контроллером");
                    break;

                case 0xCB:
                    Console.WriteLine("✅ Команда установки адресов табlo (CB) принята контроллером");
                    break;

                default:
                    Console.WriteLine($"⚠️ Неизвестная отправленная команда: 0x{sentCommand:X2}");
                    // For an unlisted command, the payload goes to ProcessStatusData whatever the
                    // reply command. A C9 reply of 6 or more bytes is therefore decoded a second
                    // time here.
                    ProcessStatusData(controllerId, data);
                    break;
            }
        }

        /// <summary>Пять байт светофоров: по 2 бита на светофор, 4 светофора на байт, старшие биты первыми.</summary>
        private static void DecodeFiveTrafficBytes(byte[] data, int start, byte[] trafficLightBytes)
        {
            // Each byte holds four 2-bit values, highest bits first. For example, 0x9C = 10 01 11
            // 00 gives 2, 1, 3, 0 for four consecutive lights. Five bytes fill the 20 slots, and
            // decoding stops early if the data ends.
            for (int t = 0; t < 5 && start + t < data.Length; t++)
            {
                byte lightsByte = data[start + t];
                for (int j = 0; j < 4; j++)
                {
                    int i = t * 4 + j;
                    if (i >= 20)
                        break;
                    trafficLightBytes[i] = (byte)((lightsByte >> (6 - j * 2)) & 0x03);
                }
            }
        }

        /// <summary>Светофоры из payload C9: при первом байте A0 — со смещения 1, иначе со смещения 0.</summary>
        private static void ExtractTrafficLightsFromC9Payload(byte[] data, byte[] trafficLightBytes)
        {
            // The array is cleared first, so a missing value reads as 0. A payload starting with
            // A0 is decoded from offset 1 only when it has at least 6 bytes, so an A0 payload of
            // exactly 5 bytes leaves every light at 0.
            Array.Clear(trafficLightBytes, 0, trafficLightBytes.Length);
            if (data == null || data.Length < 5)
                return;

            // Первый байт = адрес БСР 160 — пропускается
            if (data.Length >= 6 && data[0] == 0xA0)
            {
                DecodeFiveTrafficBytes(data, 1, trafficLightBytes);
                return;
            }

            if (data.Length >= 5 && data[0] != 0xA0)
                DecodeFiveTrafficBytes(data, 0, trafficLightBytes);
        }
        
        /// <summary>Основной кадр C9: светофоры, число постов, тип мойки, входы и данные петель.</summary>
        private void ProcessStatusData(byte controllerId, byte[] data)
        {
            // Needs at least 5 bytes. The C9 paths above already require 6, but the default branch
            // of ProcessResponseBasedOnCommand can pass shorter payloads, which stop here.
            if (data == null || data.Length < 5)
            {
                Console.WriteLine($"⚠️ Недостаточно данных состояния от контроллера {controllerId}: {data?.Length ?? 0} байт");
                return;
            }

            try
            {
                Console.WriteLine($"📊 Обработка данных состояния от контроллера {controllerId} ({data.Length} байт)");

                // Светофоры: декодируем в массив 20 значений
                byte[] trafficLightBytes = new byte[20];
                ExtractTrafficLightsFromC9Payload(data, trafficLightBytes);
                // Controller ids go to ParkingManager as decimal strings; for example, 0xA0
                // becomes "160".
                _parkingManager?.UpdateTrafficLights(controllerId.ToString(), trafficLightBytes);

                if (data.Length > 2)
                {
                    string[] state = { "прозр", "красн", "зелен", "крест" };
                    var trafficLog = new System.Text.StringBuilder();
                    trafficLog.Append($"🚦 C9 [{controllerId:X2}] светофоры: ");
                    for (int i = 0; i < 20; i++)
                    {
                        int idx = Math.Min((int)trafficLightBytes[i], 3);
                        trafficLog.Append($"{i+1}={state[idx]} ");
                    }
                    Console.WriteLine(trafficLog.ToString().TrimEnd());
                }

                // [6] = число записей ДИП, записи по 25 байт с 7, затем постов, тип, Sflag
                if (data.Length > 0 && data[0] == 0xA0)
                {
                    // In the A0 layout, byte 6 holds the record count and 25-byte records start at
                    // 7. After them come posts, wash type, and a little-endian flag word. For
                    // example, dipRecordCount = 2 puts the tail at 57 and needs at least 62 bytes.
                    int dipRecordCount = data.Length <= 6 ? 0 : data[6];
                    int tailStart = 7 + dipRecordCount * 25;
                    if (tailStart + 4 < data.Length)
                    {
                        byte postsCount = data[tailStart];
                        byte washType = data[tailStart + 1];
                        ushort sflags = (ushort)(data[tailStart + 2] | (data[tailStart + 3] << 8));
                        _parkingManager?.UpdateControllerPostsCount(controllerId.ToString(), postsCount);
                        _parkingManager?.UpdateControllerWashType(controllerId.ToString(), washType);
                        // The flag word is split back into its low byte and high byte, passed as
                        // the first and second input byte.
                        _parkingManager?.UpdateControllerInputs(controllerId.ToString(), (byte)(sflags & 0xFF), (byte)((sflags >> 8) & 0xFF));
                        Console.WriteLine($"🏷️ C9 (2026): постов={postsCount}, тип={washType}, Sflag=0x{sflags:X4} (payload {data.Length} б)");
                    }
                    else if (dipRecordCount > 0 || data.Length > 10)
                    {
                        // Logged only when records were declared or the payload is longer than 10
                        // bytes; a short A0 payload without records stays silent.
                        Console.WriteLine($"ℹ️ C9 (2026): хвост не помещается (len={data.Length}, ДИП={dipRecordCount}, ожид. idx {tailStart}+5)");
                    }
                }
                else
                {
                    // Legacy fixed offsets: 306 is the post count, 307 the wash type, and 308 and
                    // 309 the inputs. Each has its own length check, so a 308-byte payload updates
                    // posts and wash type but not inputs.
                    if (data.Length > 306)
                    {
                        _parkingManager?.UpdateControllerPostsCount(controllerId.ToString(), data[306]);
                    }
                    if (data.Length > 307)
                    {
                        byte washType = data[307];
                        _parkingManager?.UpdateControllerWashType(controllerId.ToString(), washType);
                        Console.WriteLine($"🏷️ C9 (старый фикс.): data[306]={data[306]} постов, data[307]={washType} (всего {data.Length} б)");
                    }
                    if (data.Length > 309)
                    {
                        _parkingManager?.UpdateControllerInputs(controllerId.ToString(), data[308], data[309]);
                    }
                }
                
                // Loop data is processed for every payload that passed the 5-byte check, after the
                // tail fields.
                ProcessSensorData(controllerId, data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка обработки данных состояния от контроллера {controllerId}: {ex.Message}");
                Console.WriteLine($"StackTrace: {ex.StackTrace}");
            }
        }
        
        /// <summary>Разбор и вывод блока настроек контроллера (ответ C2).</summary>
        private void ProcessConfigurationData(byte controllerId, byte[] data)
        {
            // Logs a hex dump, a table of the first 24 bytes labelled from
            // ControllerProtocol.ConfigBlockFieldLabelsRu, any bytes after 24, and a one-byte XOR
            // check. None of these checks stops the final UpdateControllerSettings call, which
            // receives the whole payload.
            if (data == null || data.Length == 0)
            {
                Console.WriteLine($"⚠️ Нет данных настроек от контроллера {controllerId}");
                return;
            }

            try
            {
                // ЗАГОЛОВОК СО ВСЕМИ ДАННЫМИ
                Console.WriteLine($"\n═══════════════════════════════════════════");
                Console.WriteLine($"⚙️ ОБРАБОТКА НАСТРОЕК КОНТРОЛЛЕРА {controllerId}");
                Console.WriteLine($"═══════════════════════════════════════════");
                Console.WriteLine($"📦 Получено данных: {data.Length} байт");
                Console.WriteLine($"🔢 HEX представление: {BitConverter.ToString(data)}");
                Console.WriteLine($"═══════════════════════════════════════════");
                
                // ВЫВОД ВСЕГО МАССИВА ДАННЫХ В КОНСОЛЬ
                Console.WriteLine($"\n📊 ПОЛНЫЙ ДАМП ДАННЫХ:");
                for (int i = 0; i < data.Length; i++)
                {
                    if (i % 16 == 0)
                        Console.Write($"\n[{i:X4}] ");
                    Console.Write($"{data[i]:X2} ");
                }
                Console.WriteLine("\n");
                
                // Классический ответ C2: 24 байта
                if (data.Length >= 24)
                {
                    Console.WriteLine($"\n📋 ОСНОВНЫЕ НАСТРОЙКИ КОНТРОЛЛЕРА (ответ C2/C3, {Math.Min(24, data.Length)} б):");
                    Console.WriteLine("┌─────┬─────────┬───────┬─────────────┐");
                    Console.WriteLine("│ №   │ HEX     │ DEC   │ Описание    │");
                    Console.WriteLine("├─────┼─────────┼───────┼─────────────┤");
                    
                    // Подписи полей — ControllerProtocol.ConfigBlockFieldLabelsRu
                    string[] descriptions = ControllerProtocol.ConfigBlockFieldLabelsRu;
                    
                    int bCount = Math.Min(24, data.Length);
                    for (int i = 0; i < bCount; i++)
                    {
                        string hex = $"0x{data[i]:X2}";
                        string dec = data[i].ToString().PadLeft(3);
                        // Fields beyond the label array get a generic numbered label.
                        string desc = i < descriptions.Length ? descriptions[i] : $"Поле {i + 1}";
                        
                        Console.WriteLine($"│ {(i+1),-3} │ {hex,-7} │ {dec,-5} │ {desc,-11} │");
                        
                        // Разделитель каждые 8 полей
                        if ((i + 1) % 8 == 0 && i < bCount - 1)
                        {
                            Console.WriteLine("├─────┼─────────┼───────┼─────────────┤");
                        }
                    }
                    
                    Console.WriteLine("└─────┴─────────┴───────┴─────────────┘");
                }
                else
                {
                    Console.WriteLine($"⚠️ Слишком мало данных для блока настроек: {data.Length} байт (ожидается ≥ 24, см. arrCRC162[4]…[27])");
                }
                
                // Дополнительные данные, если есть
                if (data.Length > 24)
                {
                    Console.WriteLine($"\n📈 ДОПОЛНИТЕЛЬНЫЕ ДАННЫХ ({data.Length - 24} байт):");
                    for (int i = 24; i < data.Length; i++)
                    {
                        if ((i - 24) % 16 == 0)
                            Console.Write($"\n[{i:X4}] ");
                        Console.Write($"{data[i]:X2} ");
                    }
                    Console.WriteLine();
                }
                
                // Анализ данных
                Console.WriteLine($"\n🔍 АНАЛИЗ ДАННЫХ:");
                
                if (data.Length >= 1)
                {
                    Console.WriteLine($"• Байт 1 (0x{data[0]:X2}): {data[0]}");
                }
                
                if (data.Length >= 2)
                {
                    Console.WriteLine($"• Байт 2 (0x{data[1]:X2}): {data[1]}");
                }
                
                if (data.Length >= 3)
                {
                    Console.WriteLine($"• Байт 3 (0x{data[2]:X2}): {data[2]}");
                }
                
                if (data.Length >= 4)
                {
                    Console.WriteLine($"• Байт 4 (0x{data[3]:X2}): {data[3]}");
                }
                
                // Специфические проверки
                Console.WriteLine($"\n🎯 ПОИСК ИЗВЕСТНЫХ ПАТТЕРНОВ:");
                
                if (data.Length >= 4 && data[0] == 0xAA && data[1] == 0x55)
                {
                    Console.WriteLine($"✅ Найден стандартный префикс настроек: AA 55");
                }
                
                if (data.Length >= 4)
                {
                    Console.WriteLine($"• Возможная версия протокола: {data[2]}.{data[3]}");
                }
                
                // Проверка контрольной суммы (если есть)
                if (data.Length >= 2)
                {
                    // XORs all bytes except the last and compares the result with the last byte.
                    // For example, 01 02 03 gives 01 XOR 02 = 03, which matches. The result is
                    // only logged.
                    byte calculatedChecksum = 0;
                    for (int i = 0; i < data.Length - 1; i++)
                    {
                        calculatedChecksum ^= data[i];
                    }
                    
                    byte receivedChecksum = data[data.Length - 1];
                    if (calculatedChecksum == receivedChecksum)
                    {
                        Console.WriteLine($"✅ Контрольная сумма верна: 0x{receivedChecksum:X2}");
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ Контрольная сумма не совпадает: получено 0x{receivedChecksum:X2}, вычислено 0x{calculatedChecksum:X2}");
                    }
                }
                
                Console.WriteLine($"\n═══════════════════════════════════════════");
                Console.WriteLine($"✅ ОБРАБОТКА НАСТРОЕК ЗАВЕРШЕНА");
                Console.WriteLine($"═══════════════════════════════════════════\n");

                // Called even when the XOR check fails or the payload is shorter than 24 bytes.
                _parkingManager?.UpdateControllerSettings(controllerId.ToString(), data);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка обработки настроек от контроллера {controllerId}: {ex.Message}");
                Console.WriteLine($"StackTrace: {ex.StackTrace}");
            }
        }
        
        /// <summary>Данные датчиков из кадра C9: при префиксе A0 — записи ДИП по 25 байт, иначе старая фиксированная раскладка.</summary>
        private void ProcessSensorData(byte controllerId, byte[] data)
        {
            try
            {
                Console.WriteLine($"🔍 Обработка данных датчиков контроллера {controllerId}");

                // The A0 record layout is chosen for payloads of at least 7 bytes starting with
                // A0. Anything else, including a 6-byte A0 payload, goes to the legacy fixed
                // layout.
                if (data != null && data.Length >= 7 && data[0] == 0xA0)
                {
                    ProcessSensorDataC9Bsrv2026(controllerId, data);
                    return;
                }

                ProcessSensorDataLegacyFixedLayout(controllerId, data ?? Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Критическая ошибка обработки данных датчиков: {ex.Message}");
            }
        }

        /// <summary>2026: записи ДИП по 25 байт; в каждой две петли — адреса, чувствительность, порог, замер, ноль, байт состояния и вспомогательные байты.</summary>
        private void ProcessSensorDataC9Bsrv2026(byte controllerId, byte[] data)
        {
            // data[6] is the declared record count. Records start at offset 7 and are 25 bytes
            // each, so record i starts at 7 + 25i; record 1 starts at 32. Within a record, loop
            // addresses sit at 0 and 1, loop 1 Sens and Porog at 2 and 3, loop 1 aux bytes at 4 to
            // 6, and loop 2 Sens and Porog at 7 and 8. Loop 2 aux bytes follow at 9 to 14,
            // big-endian Zamer and Zero words at 15 to 22, and state bytes at 23 and 24.
            int dipRecordCount = data[6];
            int processed = 0;
            for (int i = 0; i < dipRecordCount; i++)
            {
                int recordOffset = 7 + i * 25;
                // A cut-off record stops the loop. Records after it are not read, even if
                // dipRecordCount claims more.
                if (recordOffset + 25 > data.Length)
                {
                    Console.WriteLine($"⚠️ C9 ДИП: запись {i + 1}/{dipRecordCount} обрезана (len={data.Length})");
                    break;
                }
                byte loop1Address = data[recordOffset + 0];
                byte loop2Address = data[recordOffset + 1];
                byte loop1Sens = data[recordOffset + 2];
                byte loop1Porog = data[recordOffset + 3];
                byte loop2Sens = data[recordOffset + 7];
                byte loop2Porog = data[recordOffset + 8];
                ushort loop1Zamer = (ushort)((data[recordOffset + 15] << 8) | data[recordOffset + 16]);
                ushort loop1Zero = (ushort)((data[recordOffset + 17] << 8) | data[recordOffset + 18]);
                ushort loop2Zamer = (ushort)((data[recordOffset + 19] << 8) | data[recordOffset + 20]);
                ushort loop2Zero = (ushort)((data[recordOffset + 21] << 8) | data[recordOffset + 22]);
                byte loop1State = data[recordOffset + 23];
                byte loop2State = data[recordOffset + 24];
                // Bit value 2 of the state byte marks the loop occupied: state 0x03 is occupied,
                // 0x01 is not.
                bool loop1Occupied = (loop1State & 2) != 0;
                bool loop2Occupied = (loop2State & 2) != 0;

                // A loop is reported only when its address is nonzero and either its state byte or
                // its Zamer word is nonzero; an all-zero loop is skipped. The spot number is the
                // address minus one, so address 3 becomes spot 2.
                if (loop1Address > 0)
                {
                    if (loop1State != 0 || loop1Zamer != 0)
                    {
                        _parkingManager?.UpdateParkingSpot(new ControllerMessage
                        {
                            ControllerId = controllerId.ToString(),
                            SpotNumber = Math.Max(0, loop1Address - 1),
                            IsOccupied = loop1Occupied,
                            SpotZamer = loop1Zamer,
                            SpotZero = loop1Zero,
                            SpotSens = loop1Sens,
                            SpotPorog = loop1Porog,
                            Adress = i + 1,
                            Adress1 = loop1Address,
                            Isloop = "Петля 1",
                            Post_Gate = "ДИП",
                            DipPeerAdress = loop2Address,
                            LoopStateByte = loop1State,
                            LoopAuxBytes = new List<int> { data[recordOffset + 4], data[recordOffset + 5], data[recordOffset + 6] },
                            Timestamp = DateTime.Now
                        });
                        processed++;
                    }
                }

                if (loop2Address > 0)
                {
                    if (loop2State != 0 || loop2Zamer != 0)
                    {
                        _parkingManager?.UpdateParkingSpot(new ControllerMessage
                        {
                            ControllerId = controllerId.ToString(),
                            SpotNumber = Math.Max(0, loop2Address - 1),
                            IsOccupied = loop2Occupied,
                            SpotZamer = loop2Zamer,
                            SpotZero = loop2Zero,
                            SpotSens = loop2Sens,
                            SpotPorog = loop2Porog,
                            Adress = i + 1,
                            Adress1 = loop2Address,
                            Isloop = "Петля 2",
                            Post_Gate = "ДИП",
                            DipPeerAdress = loop1Address,
                            LoopStateByte = loop2State,
                            LoopAuxBytes = new List<int> {
                                data[recordOffset + 9], data[recordOffset + 10], data[recordOffset + 11],
                                data[recordOffset + 12], data[recordOffset + 13], data[recordOffset + 14]
                            },
                            Timestamp = DateTime.Now
                        });
                        processed++;
                    }
                }

                // The raw 25-byte record goes to ParkingManager for every complete record, whether
                // or not any loop was reported.
                _parkingManager?.MergeC1PayloadShadowFrom25ByteDip(
                    controllerId.ToString(),
                    data.AsSpan(recordOffset, 25));
            }

            Console.WriteLine($"✅ C9 (БСР 2026): обработано обновлений по ДИП: {processed} (записей ДИП в кадре: {dipRecordCount})");
        }

        /// <summary>Старая фиксированная раскладка без префикса A0.</summary>
        private void ProcessSensorDataLegacyFixedLayout(byte controllerId, byte[] data)
        {
            if (data == null)
                return;
            try
            {
                // Scans 16 sensors. Loop 1 counts as occupied when byte 166 + 2(i+1) is nonzero
                // and then uses spot i. Loop 2 counts when byte 287 + i is nonzero and then uses
                // that byte minus one as its spot. For i = 0, the bytes are 168 and 287. Each
                // sensor has its own try, so a failure is counted and the scan continues.
                int processedSensors = 0;
                int errors = 0;
                for (int i = 0; i < 16; i++)
                {
                    try
                    {
                        bool loop1Occupied = false;
                        bool loop2Occupied = false;
                        int spot1Number = 0;
                        int spot2Number = 0;
                        int statusOffset1 = (i + 1) * 2;
                        int statusOffset2Loop1 = 166;
                        if (statusOffset1 + statusOffset2Loop1 < data.Length && data[statusOffset1 + statusOffset2Loop1] > 0)
                        {
                            loop1Occupied = true;
                            spot1Number = i;
                        }
                        int statusOffsetLoop2 = 286;
                        if (i + 1 + statusOffsetLoop2 < data.Length && data[i + 1 + statusOffsetLoop2] > 0)
                        {
                            loop2Occupied = true;
                            spot2Number = data[i + 1 + statusOffsetLoop2] - 1;
                        }
                        if (loop1Occupied)
                        {
                            ProcessPetlya(controllerId, data, i, 1, spot1Number);
                            processedSensors++;
                        }
                        if (loop2Occupied)
                        {
                            ProcessPetlya(controllerId, data, i, 2, spot2Number);
                            processedSensors++;
                        }
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        Console.WriteLine($"⚠️ Ошибка обработки датчика {i}: {ex.Message}");
                    }
                }
                Console.WriteLine($"✅ Обработано {processedSensors} датчиков (legacy layout), ошибок: {errors}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка legacy-разбора датчиков: {ex.Message}");
            }
        }

        
        /// <summary>
        /// Offsets for sensor i: base = 8(i+1). Loop 1 timer and zero are big-endian words at
        /// base+6 and base+8, and loop 2 at base+10 and base+12. The state byte is at 166 + 2(i+1)
        /// for loop 1 and one higher for loop 2. Sens and Porog are at 4(i+1)+206 and +207 for loop
        /// 1, and +208 and +209 for loop 2. For i = 0, loop 1 words are at 14 and 16, state at 168,
        /// Sens at 210 and Porog at 211.
        /// </summary>
        private void ProcessPetlya(byte controllerId, byte[] data, int sensorIndex, int petlyaNumber, int spotNumber)
        {
            try
            {
                int baseOffset = (sensorIndex + 1) * 8;
                int wordBaseOffset = (sensorIndex + 1) * 4;
                int sens1Offset = 206;    // Лист3_3 для петли 1
                int sens2Offset = 208;    // Лист3_4 для петли 2
                int timerLoop1Offset = 6;   // Для петли 1: 6,7 (Таймер), 8,9 (Нуль)
                int timerLoop2Offset = 10;  // Для петли 2: 10,11 (Таймер), 12,13 (Нуль)
                int statusOffset = 166;    // Смещение байтов состояния петель
                
                int address1Index = (sensorIndex + 1) * 2;     // Адрес1
                int addressIndex = (sensorIndex + 1) * 2 + 1;  // Адрес (адрес контроллера)
                
                // Инициализация переменных
                int timer = 0;
                int zero = 0;
                int sens = 0;
                int porog = 0;
                bool isOccupied = false;
                
                // Occupancy is read again here from bit value 2 of the state byte, apart from the
                // caller's nonzero test, so a spot the caller selected can still be reported free.
                if (petlyaNumber == 1)
                {
                    // Petlya 1: читаем из data[baseOffset + 6, 7] (Таймер), data[baseOffset + 8, 9] (Нуль)
                    if (baseOffset + timerLoop1Offset + 3 < data.Length && address1Index + statusOffset < data.Length)
                    {
                        int timerOffset = baseOffset + timerLoop1Offset;
                        timer = (data[timerOffset] << 8) | data[timerOffset + 1];
                        zero = (data[timerOffset + 2] << 8) | data[timerOffset + 3];
                        
                        // Проверяем статус из data[i1 + 166]
                        isOccupied = (data[address1Index + statusOffset] & 2) == 2;
                        
                        // Sens и Poroga из word49, word50 (петля 1: word49_1, word50_1)
                        if (wordBaseOffset + sens1Offset + 1 < data.Length)
                        {
                            // If Sens and Porog fall beyond the payload they stay 0, and the
                            // timer, zero and occupancy are still reported.
                            sens = data[wordBaseOffset + sens1Offset];
                            porog = data[wordBaseOffset + sens1Offset + 1];
                        }
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ Выход за границы массива при чтении петли 1 для датчика {sensorIndex}");
                        return;
                    }
                }
                else if (petlyaNumber == 2)
                {
                    // Petlya 2: читаем из data[baseOffset + 10, 11] (Таймер), data[baseOffset + 12, 13] (Нуль)
                    if (baseOffset + timerLoop2Offset + 3 < data.Length && addressIndex + statusOffset < data.Length)
                    {
                        int timerOffset = baseOffset + timerLoop2Offset;
                        timer = (data[timerOffset] << 8) | data[timerOffset + 1];
                        zero = (data[timerOffset + 2] << 8) | data[timerOffset + 3];
                        
                        // Проверяем статус из data[i2 + 166]
                        isOccupied = (data[addressIndex + statusOffset] & 2) == 2;
                        
                        // Sens и Poroga из word51, word52 (петля 2: word51_2, word52_2)
                        if (wordBaseOffset + sens2Offset + 1 < data.Length)
                        {
                            sens = data[wordBaseOffset + sens2Offset];
                            porog = data[wordBaseOffset + sens2Offset + 1];
                        }
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ Выход за границы массива при чтении петли 2 для датчика {sensorIndex}");
                        return;
                    }
                }
                else
                {
                    Console.WriteLine($"⚠️ Неизвестный номер петли: {petlyaNumber}");
                    return;
                }
                
                // Adress is the 1-based sensor index and Adress1 is the spot number plus one.
                var spotMessage = new ControllerMessage
                {
                    ControllerId = controllerId.ToString(),
                    SpotNumber = spotNumber,
                    IsOccupied = isOccupied,
                    SpotZero = zero,
                    SpotZamer = timer,
                    Adress = sensorIndex + 1,
                    Adress1 = spotNumber + 1,
                    Isloop = $"Петля {petlyaNumber}",
                    Post_Gate = "Неизвестно",
                    LoopAuxBytes = new List<int>(),   // никогда не null
                    SpotSens = sens,
                    SpotPorog = porog,
                    Timestamp = DateTime.Now
                };
                
                _parkingManager?.UpdateParkingSpot(spotMessage);
                
                Console.WriteLine($"📍 Спот {spotNumber} (датчик {sensorIndex + 1}, петля {petlyaNumber}): " +
                                $"занят={isOccupied}, замер={timer}, ноль={zero}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка обработки петли {petlyaNumber} для датчика {sensorIndex}: {ex.Message}");
            }
        }
    }
}
