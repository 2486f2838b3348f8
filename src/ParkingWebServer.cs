/*
 * Turns HTTP requests into controller commands and JSON or HTML replies, sharing _parkingManager,
 * _tcpServer and _bootloader across handlers. Command handlers deserialize the body, validate it
 * by throwing ArgumentException, build a short byte payload (C0, C8, CC, CE or CB), queue it with
 * AddCommandToController and answer through SendResponse, while their catch blocks turn failures
 * into JSON replies. Bootloader handlers refuse while _bootloader.IsRunning, then call
 * ResolveBootloaderSessionId before ResolveBootUartAddress, because the UART fallback needs the
 * chosen session id. The remaining handlers render status, LED-board snapshots, pages read from
 * disk and the event journal with date-range and post filters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Navigator_Server_v._1._0.Bootloader;

namespace Navigator_Server_v._1._0
{
    public partial class ParkingWebServer
    {
        /// <summary>
        /// Queues a three-byte C0 reset frame [0xC0, detector address, loop byte] for one
        /// controller and writes it to the event journal. Any validation or parse failure is caught
        /// below and answered with success=false JSON instead of going through ServeError.
        /// </summary>
        private void ServeControllerResetSpot(HttpListenerResponse response, string requestBody)
        {
            try
            {
                Console.WriteLine($"📨 Получен запрос обнуления спота: {requestBody}");

                // Case-insensitive binding plus camelCase lets both "dipDetectorAdress" and
                // "DipDetectorAdress" reach the same property.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var request = JsonSerializer.Deserialize<ResetSpotRequest>(requestBody, options);
                
                // Deserialize returns null for a literal JSON null body, while malformed or empty
                // text throws JsonException; both end in the catch block.
                if (request == null)
                {
                    throw new ArgumentException("Неверный формат запроса");
                }

                Console.WriteLine($"🔍 После десериализации: Adress1={request.Adress1}, DipDetectorAdress={request.DipDetectorAdress}, Isloop={request.Isloop}");

                // A missing ControllerId becomes an empty string, so it is rejected by the same
                // check as blank text and "0".
                string controllerIdString = request.ControllerId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(controllerIdString) || controllerIdString == "0")
                {
                    throw new ArgumentException("Укажите controllerId контроллера");
                }

                byte controllerIdValue;
                // A "0x" prefix selects base 16, so "0x1A" gives 26; values above 0xFF throw
                // OverflowException, which the catch block reports.
                if (controllerIdString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    controllerIdValue = Convert.ToByte(controllerIdString, 16);
                }
                else if (byte.TryParse(controllerIdString, out var parsedAddr))
                {
                    controllerIdValue = parsedAddr;
                }
                else
                {
                    // Last resort keeps only the digit characters: "ctrl-12" gives 12, text with
                    // no digits gives 1, and "id300" overflows a byte and throws.
                    var digits = new string(controllerIdString.Where(char.IsDigit).ToArray());
                    controllerIdValue = string.IsNullOrEmpty(digits) ? (byte)1 : Convert.ToByte(digits);
                }

                // Номер спота или номер петли (нумерация с единицы)
                int spotNumber = request.SpotNumber;
                // spotNumber only feeds the journal entry and the response, not the frame. When it
                // is not positive, the first number in Isloop is used ("Петля 2" gives 2); if
                // Isloop has no digits, Adress1 is used.
                if (spotNumber <= 0 && !string.IsNullOrEmpty(request.Isloop))
                {
                    var loopMatch = Regex.Match(request.Isloop, @"\d+");
                    spotNumber = loopMatch.Success ? int.Parse(loopMatch.Value) : request.Adress1;
                }

                // Адрес детектора / петли для C0: 192, adr, 3 = петля 1, 192, adr, 4 = петля 2
                var dipDetectorAddress = request.DipDetectorAdress;
                // Only the exact, case-sensitive text "Петля 1" lets Adress1 stand in for a
                // missing detector address.
                if (dipDetectorAddress <= 0 && string.Equals(request.Isloop, "Петля 1", StringComparison.Ordinal))
                {
                    dipDetectorAddress = request.Adress1;
                }

                // Keeping the address in 1..255 makes the later (byte) cast lossless, so it can
                // never wrap to a different detector.
                if (dipDetectorAddress <= 0 || dipDetectorAddress > 255)
                {
                    throw new ArgumentException("Укажите адрес ДИП (= adr петли 1): dipDetectorAdress или для Петля 1 можно adress1 из C9");
                }

                // Only the exact text "Петля 2" selects 4; null, "Петля 1" or any other text
                // selects 3. For example, DipDetectorAdress=5 with "Петля 2" queues C0 05 04.
                byte loopByte = string.Equals(request.Isloop, "Петля 2", StringComparison.Ordinal) ? (byte)4 : (byte)3;

                // 💉 Обнуление спота — C0 (адрес из C9, петля по Isloop)
                var resetData = new byte[3];
                resetData[0] = 0xC0;
                resetData[1] = (byte)dipDetectorAddress;
                resetData[2] = loopByte;

                // The frame is queued under the parsed controller byte, while the reply and log
                // below echo the caller's original controllerId text.
                _parkingManager.AddCommandToController(controllerIdValue, resetData);
                // A spot number of zero or less is journaled as null rather than as a bogus spot.
                int? journalSpot = spotNumber >= 1 ? spotNumber : null;
                EventJournal.Append("web", "web_reset_spot", $"Обнуление ДИП {dipDetectorAddress}, {request.Isloop}", journalSpot);

                // The response reports the resolved detector address and loop byte, so the caller
                // can see which fallbacks were applied.
                var jsonResponse = JsonSerializer.Serialize(new { 
                    success = true, 
                    message = $"Обнуление отправлено (C0): контроллер {controllerIdString}, адр ДИП {dipDetectorAddress}, байт петли {loopByte}",
                    adress1 = request.Adress1,
                    dipDetectorAddress,
                    loop = request.Isloop,
                    controllerId = controllerIdString,
                    spotNumber,
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", jsonResponse);
                
                Console.WriteLine($"✅ Команда C0 обнуления: контроллер=0x{controllerIdValue:X2}, адр ДИП=0x{resetData[1]:X2}, петля байт={loopByte}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка обнуления спота: {ex.Message}");
                // Error replies keep the success/message/timestamp shape, so a client can read
                // success=false from the same fields as the success reply.
                var errorResponse = JsonSerializer.Serialize(new { 
                    success = false, 
                    message = $"Ошибка обнуления спота: {ex.Message}",
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });
                SendResponse(response, "application/json", errorResponse);
            }
        }

        /// <summary>
        /// Queues the single-byte C8 reboot command, then clears the discovered-spot cache. The
        /// body is deserialized without options, so JSON property names must match
        /// ControllerRequest's declared names exactly.
        /// </summary>
        private void ServeControllerReboot(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var request = JsonSerializer.Deserialize<ControllerRequest>(requestBody);
                // A null request and a missing ControllerId both return early through ServeError,
                // before anything is queued.
                if (request?.ControllerId == null)
                {
                    ServeError(response, new ArgumentException("Не указан ControllerId"));
                    return;
                }

                Console.WriteLine($"🔄 Запрос перезагрузки контроллера: {request.ControllerId}");
                
                // Команда перезагрузки контроллера (200 = 0xC8)
                var rebootData = new byte[] { 0xC8 };
                
                // 🔥 ПЕРЕДАЕМ ID КОНТРОЛЛЕРА В ОЧЕРЕДЬ
                _parkingManager.AddCommandToController(Convert.ToByte(request.ControllerId), rebootData);
                // The journal entry is written after the command is queued and before the cache is
                // cleared, so a conversion failure in Convert.ToByte leaves both the journal and
                // the cache untouched.
                EventJournal.Append("web", "web_reboot_controller", "Перезагрузка контроллера", null);

                // Очищаем кэш обнаруженных датчиков
                _parkingManager.ClearDiscoveredSpots();

                var jsonResponse = JsonSerializer.Serialize(new { 
                    success = true, 
                    message = $"Контроллер {request.ControllerId} перезагружается. Кэш карты датчиков очищен.",
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", jsonResponse);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка при перезагрузке: {ex.Message}");
                ServeError(response, ex);
            }
        }

        /// <summary>
        /// Queues the single-byte CC command for the given controller. With camelCase and no
        /// case-insensitive option, the body must use the key "controllerId" exactly.
        /// </summary>
        private void ServeTabloScan(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var request = JsonSerializer.Deserialize<TabloCommandRequest>(requestBody, options);

                if (request == null || string.IsNullOrWhiteSpace(request.ControllerId))
                {
                    throw new ArgumentException("Не указан controllerId");
                }

                // Any value ConvertControllerIdToByte cannot turn into a byte throws and is
                // reported through ServeError.
                byte controllerId = ConvertControllerIdToByte(request.ControllerId);
                _parkingManager.AddCommandToController(controllerId, new byte[] { 0xCC });

                var jsonResponse = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = "Команда показа адресов табlo (CC) поставлена в очередь.",
                    controllerId = request.ControllerId,
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", jsonResponse);
                Console.WriteLine($"✅ CC сканирование табlo: контроллер 0x{controllerId:X2}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка CC сканирования табlo: {ex.Message}");
                ServeError(response, ex);
            }
        }

        /// <summary>
        /// Queues the two-byte CE payload [0xCE, row]. The full UART packet is built separately
        /// only to show in the response and the log; the queue receives just the payload.
        /// </summary>
        private void ServeTabloFactoryReset(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var request = JsonSerializer.Deserialize<TabloCommandRequest>(requestBody, options);

                if (request == null || string.IsNullOrWhiteSpace(request.ControllerId))
                {
                    throw new ArgumentException("Не указан controllerId");
                }
                // Both controllerId and rowAddress are required; each missing field throws before
                // anything is queued.
                if (string.IsNullOrWhiteSpace(request.RowAddress))
                {
                    throw new ArgumentException("Не указан адрес строки табlo");
                }

                byte row = ConvertControllerIdToByte(request.RowAddress);
                var payload = new byte[] { 0xCE, row };
                byte controllerId = ConvertControllerIdToByte(request.ControllerId);
                _parkingManager.AddCommandToController(controllerId, payload);

                // BitConverter.ToString produces dash-separated hex such as "FF-01-CE"; this text
                // is used for the message, packetHex and the log.
                string packet = BitConverter.ToString(ParkingTcpServer.BuildTabloRowCeUartPacket(controllerId, row));
                var jsonResponse = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = "В очередь: " + packet,
                    controllerId = request.ControllerId,
                    rowAddress = request.RowAddress,
                    rowHex = row.ToString("X2"),
                    payloadHex = BitConverter.ToString(payload),
                    packetHex = packet,
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", jsonResponse);
                Console.WriteLine($"✅ CE сброс строки табlo: {packet}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка CE сброса табlo: {ex.Message}");
                // Unlike the scan handler, failures here go through ServeApiError.
                ServeApiError(response, ex);
            }
        }

        /// <summary>
        /// Queues one CB payload [0xCB, row, post1, post2] that assigns two post numbers to one
        /// tablo row, and echoes the UART packet built for the same values.
        /// </summary>
        private void ServeTabloSetAddresses(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var request = JsonSerializer.Deserialize<TabloSetAddressesRequest>(requestBody, options);

                if (request == null || string.IsNullOrWhiteSpace(request.ControllerId))
                {
                    throw new ArgumentException("Не указан controllerId");
                }
                // Exactly one entry is accepted; an empty list or several rows are both rejected
                // rather than sending only the first row.
                if (request.Addresses == null || request.Addresses.Count != 1)
                {
                    throw new ArgumentException("Отправляется одна строка: адрес строки и два номера поста");
                }

                var entry = request.Addresses[0];
                byte row = ConvertControllerIdToByte(entry.RowAddress);
                // Post numbers are clamped rather than rejected: Adress1=300 is sent as 255 and -1
                // as 0, so out-of-range input silently saturates.
                byte post1 = (byte)Math.Clamp(entry.Adress1, 0, 255);
                byte post2 = (byte)Math.Clamp(entry.Adress2, 0, 255);

                // Payload order is command, row, first post, second post;
                // BuildTabloRowCbUartPacket is given the same values so the echoed packet matches
                // what was queued.
                var payload = new byte[] { 0xCB, row, post1, post2 };
                byte controllerId = ConvertControllerIdToByte(request.ControllerId);
                _parkingManager.AddCommandToController(controllerId, payload);

                string packet = BitConverter.ToString(
                    ParkingTcpServer.BuildTabloRowCbUartPacket(controllerId, row, post1, post2));

                var jsonResponse = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = "В очередь: " + packet,
                    controllerId = request.ControllerId,
                    rowAddress = entry.RowAddress,
                    rowHex = row.ToString("X2"),
                    adress1 = post1,
                    adress2 = post2,
                    payloadHex = BitConverter.ToString(payload),
                    packetHex = packet,
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", jsonResponse);
                Console.WriteLine($"✅ CB строка табlo: {packet}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка CB установки адресов табlo: {ex.Message}");
                ServeApiError(response, ex);
            }
        }

        /// <summary>
        /// Returns the bootloader state serialized by State.ToJson, without a try block or
        /// parameters.
        /// </summary>
        private void ServeBootloaderStatus(HttpListenerResponse response)
        {
            SendResponse(response, "application/json; charset=utf-8", _bootloader.State.ToJson());
        }

        /// <summary>
        /// Picks the TCP session that bootloader traffic will use. It requires at least one
        /// connected client and a primary controller id. A requested controller replaces the
        /// primary only if its session is ready, otherwise the primary is kept silently: primary
        /// 0x01 with requested "0x05" not ready gives 1. Whichever id is chosen must also have a
        /// live stream, or the call throws.
        /// </summary>
        private byte ResolveBootloaderSessionId(string? controllerId)
        {
            if (_tcpServer.GetConnectedClientsCount() == 0)
            {
                throw new InvalidOperationException("Нет активного TCP-подключения контроллера");
            }

            int? primary = _tcpServer.GetPrimaryConnectedControllerId();
            if (!primary.HasValue)
            {
                throw new InvalidOperationException("Контроллер не определён (нет синхросессии)");
            }

            byte sessionId = (byte)primary.Value;
            if (!string.IsNullOrWhiteSpace(controllerId))
            {
                byte requested = ConvertControllerIdToByte(controllerId);
                if (_tcpServer.IsControllerSessionReady(requested))
                {
                    sessionId = requested;
                }
            }

            if (!_tcpServer.HasLiveSessionStream(sessionId))
            {
                throw new InvalidOperationException("TCP-поток сессии недоступен. Подождите синхро C9.");
            }

            return sessionId;
        }

        /// <summary>Адрес MCU: uartAddress → controllerId (FF ⟨addr⟩ A9) → sessionId → 160.</summary>
        private byte ResolveBootUartAddress(string? uartAddress, string? controllerId, byte sessionId)
        {
            // The explicit UART address wins. Failing that, the controllerId text is used even
            // when ResolveBootloaderSessionId fell back to the primary session, so the UART
            // address and the session can differ.
            if (!string.IsNullOrWhiteSpace(uartAddress))
            {
                return ConvertControllerIdToByte(uartAddress);
            }

            if (!string.IsNullOrWhiteSpace(controllerId))
            {
                return ConvertControllerIdToByte(controllerId);
            }

            // A zero session id falls back to 0xA0, so an unset session never becomes UART address
            // 0.
            return sessionId != 0 ? sessionId : (byte)0xA0;
        }

        private void ServeBootloaderConnect(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                // An empty body is treated as "{}", so connect works with no parameters at all.
                var request = JsonSerializer.Deserialize<BootloaderProgramRequest>(string.IsNullOrWhiteSpace(requestBody) ? "{}" : requestBody, options)
                    ?? new BootloaderProgramRequest();

                // The running check happens before session resolution, so a second connect is
                // refused without touching the TCP state.
                if (_bootloader.IsRunning)
                {
                    throw new InvalidOperationException("Уже выполняется операция бутлоадера");
                }

                byte sessionId = ResolveBootloaderSessionId(request.ControllerId);
                byte uartAddress = ResolveBootUartAddress(request.UartAddress, request.ControllerId, sessionId);
                // StartConnectBoot receives both ids, the session for transport and the UART
                // address for the MCU.
                _bootloader.StartConnectBoot(sessionId, uartAddress);

                // The jump frame is rebuilt here only to show its bytes in the response, as
                // space-separated hex such as "FF A0 A9 ...".
                byte[] jumpFrame = EvtadorBootProtocol.BuildWashEthernetJumpBoot(uartAddress);
                var json = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = $"Подключение к бутлоадеру по команде FF {uartAddress:X2} A9 CD + CRC…",
                    controllerId = sessionId.ToString("X2"),
                    uartAddress = uartAddress.ToString("X2"),
                    frameHex = BitConverter.ToString(jumpFrame).Replace("-", " "),
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Bootloader connect: {ex.Message}");
                ServeApiError(response, ex);
            }
        }

        /// <summary>
        /// Starts a flash run with the HEX text and the Erase, Verify and GoApp flags, using the
        /// same session and UART resolution as connect. Unlike connect, an empty body cannot be
        /// accepted because hexContent is required.
        /// </summary>
        private void ServeBootloaderProgram(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var request = JsonSerializer.Deserialize<BootloaderProgramRequest>(requestBody, options);

                if (request == null || string.IsNullOrWhiteSpace(request.HexContent))
                {
                    throw new ArgumentException("Не указан файл HEX (hexContent)");
                }

                if (_bootloader.IsRunning)
                {
                    throw new InvalidOperationException("Прошивка уже выполняется");
                }

                byte sessionId = ResolveBootloaderSessionId(request.ControllerId);
                byte uartAddress = ResolveBootUartAddress(request.UartAddress, request.ControllerId, sessionId);
                _bootloader.StartProgram(sessionId, request.HexContent, request.Erase, request.Verify, request.GoApp, uartAddress);

                // BootReady is read after StartProgram, so the message says whether programming
                // started directly or a boot connect was issued first.
                var json = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = _bootloader.State.BootReady
                        ? "Прошивка запущена"
                        : $"Подключение по команде FF {uartAddress:X2} A9 CD и прошивка…",
                    controllerId = sessionId.ToString("X2"),
                    uartAddress = uartAddress.ToString("X2"),
                    timestamp = DateTime.Now.ToString("HH:mm:ss")
                });

                SendResponse(response, "application/json", json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Bootloader program: {ex.Message}");
                ServeApiError(response, ex);
            }
        }

        /// <summary>
        /// Leaves the bootloader with an optional target address; an empty body is allowed and
        /// there is no IsRunning check, so cancel can be sent at any time.
        /// </summary>
        private void ServeBootloaderCancel(HttpListenerResponse response, string requestBody)
        {
            try
            {
                BootloaderProgramRequest request = string.IsNullOrWhiteSpace(requestBody)
                    ? new BootloaderProgramRequest()
                    : JsonSerializer.Deserialize<BootloaderProgramRequest>(requestBody, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    }) ?? new BootloaderProgramRequest();

                // UartAddress takes priority over ControllerId. If neither is given, null is
                // passed and Cancel decides the target.
                byte? uart = null;
                if (!string.IsNullOrWhiteSpace(request.UartAddress))
                {
                    uart = ConvertControllerIdToByte(request.UartAddress);
                }
                else if (!string.IsNullOrWhiteSpace(request.ControllerId))
                {
                    uart = ConvertControllerIdToByte(request.ControllerId);
                }

                _bootloader.Cancel(uart);
                // The echoed address is only for the reply: explicit uart, else the state's
                // ControllerId, else 0xA0. For example, an empty body with state ControllerId 0x05
                // reports "FF 05 B3".
                byte echo = uart ?? _bootloader.State.ControllerId ?? 0xA0;
                var json = JsonSerializer.Serialize(new
                {
                    success = true,
                    message = $"Выход из бутлоадера: FF {echo:X2} B3 + CRC…",
                    uartAddress = echo.ToString("X2")
                });
                SendResponse(response, "application/json", json);
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        /// <summary>
        /// Renders the dashboard HTML from the current status snapshot; pathPrefix is passed
        /// through to the generator.
        /// </summary>
        private void ServeParkingDashboard(HttpListenerResponse response, string pathPrefix = "")
        {
            var status = _parkingManager.GetStatus();
            string html = GenerateDashboardHtml(status, pathPrefix);
            SendResponse(response, "text/html; charset=utf-8", html);
        }
        
        /// <summary>
        /// Serializes the status to a JsonNode so a tcpSessionActive field can be added next to the
        /// status properties before the text is written.
        /// </summary>
        private void ServeApiStatus(HttpListenerResponse response)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            };

            JsonNode node = JsonSerializer.SerializeToNode(_parkingManager.GetStatus(), options)!;
            // The field is added only when the root is a JSON object; any other shape is sent
            // unchanged.
            if (node is JsonObject statusObj)
            {
                // A null _tcpServer or zero connected clients both report false.
                bool tcpSessionActive = _tcpServer != null && _tcpServer.GetConnectedClientsCount() > 0;
                statusObj["tcpSessionActive"] = tcpSessionActive;
            }

            string json = node.ToJsonString(options);
            SendResponse(response, "application/json", json);
        }

        /// <summary>Извлекает значение query-параметра по имени (без учета регистра имени).</summary>
        private static string? ParseQueryParam(string? query, string name)
        {
            // A null or empty query yields null, the same as an absent key.
            if (string.IsNullOrEmpty(query)) return null;
            // A leading '?' is stripped, pairs without '=' are skipped, and the first matching key
            // wins. For example, "?id=A%201&x" with name "ID" gives "A 1". Uri.UnescapeDataString
            // does not turn '+' into a space.
            foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }

        /// <summary>
        /// Returns the full snapshot as indented camelCase JSON for the given controller.
        /// </summary>
        private void ServeApiLedBoardJson(HttpListenerResponse response, string controllerId)
        {
            var snapshot = _parkingManager.GetLedBoardSnapshot(controllerId);
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            };
            string json = JsonSerializer.Serialize(snapshot, options);
            SendResponse(response, "application/json; charset=utf-8", json);
        }

        /// <summary>Плоский JSON: ключи опроса табло и статусы постов.</summary>
        private void ServeApiLedBoardFlatJson(HttpListenerResponse response, string controllerId)
        {
            // Poll keys are written first, then post statuses overwrite any key of the same name,
            // ignoring case. FreeCount, Summary and WashName are added only if still absent. For
            // example, a poll key "Post1"="x" and a post "post1" with status "busy" give one entry
            // "busy".
            var snapshot = _parkingManager.GetLedBoardSnapshot(controllerId);
            var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot.PollKeys != null)
            {
                foreach (var kv in snapshot.PollKeys)
                    flat[kv.Key] = kv.Value ?? "";
            }

            foreach (var post in snapshot.Posts)
            {
                flat[post.Key] = post.StatusText ?? "";
            }

            if (!flat.ContainsKey("FreeCount"))
                flat["FreeCount"] = snapshot.FreeCount.ToString();
            if (!flat.ContainsKey("Summary") && !string.IsNullOrWhiteSpace(snapshot.Summary))
                flat["Summary"] = snapshot.Summary;
            if (!flat.ContainsKey("WashName") && !string.IsNullOrWhiteSpace(snapshot.WashName))
                flat["WashName"] = snapshot.WashName;

            // no-store keeps clients from caching the live board, and it is set before
            // SendResponse because headers cannot change once the body is being written.
            response.Headers.Add("Cache-Control", "no-store");
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(flat, options);
            SendResponse(response, "application/json; charset=utf-8", json);
        }

        /// <summary>
        /// Returns the snapshot in the text format produced by FormatLedBoardPoll, uncached.
        /// </summary>
        private void ServeApiLedBoardPoll(HttpListenerResponse response, string controllerId)
        {
            var snapshot = _parkingManager.GetLedBoardSnapshot(controllerId);
            string poll = _parkingManager.FormatLedBoardPoll(snapshot);
            response.Headers.Add("Cache-Control", "no-store");
            SendResponse(response, "text/plain; charset=utf-8", poll);
        }

        /// <summary>Отображение табло в виде простого текста.</summary>
        private void ServeApiLedBoardDisplayText(HttpListenerResponse response, string controllerId)
        {
            // Same snapshot path as the poll endpoint, but formatted as display text.
            var snapshot = _parkingManager.GetLedBoardSnapshot(controllerId);
            string text = _parkingManager.FormatLedBoardDisplayText(snapshot);
            response.Headers.Add("Cache-Control", "no-store");
            SendResponse(response, "text/plain; charset=utf-8", text);
        }

        /// <summary>Отображение табло в виде HTML-страницы.</summary>
        private void ServeApiLedBoardDisplayHtml(HttpListenerResponse response, string controllerId)
        {
            // Same snapshot path again, formatted as an HTML page by the parking manager.
            var snapshot = _parkingManager.GetLedBoardSnapshot(controllerId);
            string html = _parkingManager.FormatLedBoardDisplayHtml(snapshot);
            response.Headers.Add("Cache-Control", "no-store");
            SendResponse(response, "text/html; charset=utf-8", html);
        }

        private void ServeLedBoardPage(HttpListenerResponse response, string pathPrefix = "", string fileName = "led-board.html")
        {
            // Обратная совместимость: pathPrefix = "" → {{BASE_PATH}} = "".
            var basePath = string.IsNullOrEmpty(pathPrefix) ? string.Empty : pathPrefix;
            // Загружаем файл с диска при каждом запросе (без кэширования).
            var html = TryReadBundledFile(fileName);
            // A file missing from every candidate path is answered by ServeNotFound rather than an
            // empty page.
            if (html == null)
            {
                ServeNotFound(response);
                return;
            }

            // Every {{BASE_PATH}} placeholder is replaced, so links in the page resolve under the
            // prefix the page was requested with.
            html = html.Replace("{{BASE_PATH}}", basePath);
            SendResponse(response, "text/html; charset=utf-8", html);
        }
        /// <summary>Читает файл рядом с бинарником (self-contained: файлы уже на диске).</summary>
        private static string? TryReadBundledFile(string fileName)
        {
            // Candidates are tried in order: the name as given, next to the executable, then the
            // current directory by two APIs; the first one that can be read wins.
            var candidates = new[]
            {
                fileName,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName),
                Path.Combine(Directory.GetCurrentDirectory(), fileName),
                Path.Combine(Environment.CurrentDirectory, fileName)
            };

            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }
                // A read failure, such as a locked file, moves on to the next candidate instead of
                // failing the request; null is returned only when none can be read.
                try
                {
                    return File.ReadAllText(candidate, Encoding.UTF8);
                }
                catch
                {
                    // Пробуем следующий путь
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a page of journal events, optionally filtered by local-day range, order and posts,
        /// and always answers with JSON, even on failure.
        /// </summary>
        private void ServeEventJournalApi(HttpListenerResponse response, string? query)
        {
            try
            {
                // Параметры пагинации: ?limit=100&offset=0.
                int limit = 100;
                int offset = 0;
                DateTime? fromUtc = null;
                DateTime? toUtc = null;
                string? fromStr = null;
                string? toStr = null;
                bool sortAsc = false; // дефолт — desc (новые сверху); asc — старые сверху
                List<int>? postsFilter = null;
                // The offset is in minutes and is loaded on each request, so a changed setting
                // takes effect without a restart.
                int timezoneOffset = TcpPortStorage.LoadCounterResetTimezoneOffset();

                if (!string.IsNullOrEmpty(query))
                {
                    var queryParams = ParseQueryString(query);
                    // A non-numeric limit or offset is ignored and its default is kept.
                    if (queryParams.TryGetValue("limit", out var limitStr) && int.TryParse(limitStr, out var l))
                        limit = l;
                    if (queryParams.TryGetValue("offset", out var offsetStr) && int.TryParse(offsetStr, out var o))
                        offset = o;
                    if (queryParams.TryGetValue("from", out var fromRaw) &&
                        !string.IsNullOrEmpty(fromRaw) &&
                        DateTime.TryParse(fromRaw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var fromDate))
                    {
                        // Дата трактуется как местные сутки: переводим начало суток в UTC по настроенному смещению.
                        var from = fromDate.Date;
                        fromStr = from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        // Local midnight becomes UTC by subtracting the offset: with offset 180,
                        // day D at 00:00 local becomes D-1 at 21:00 UTC.
                        fromUtc = DateTime.SpecifyKind(from, DateTimeKind.Utc).AddMinutes(-timezoneOffset);
                    }
                    if (queryParams.TryGetValue("to", out var toRaw) &&
                        !string.IsNullOrEmpty(toRaw) &&
                        DateTime.TryParse(toRaw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var toDate))
                    {
                        var to = toDate.Date;
                        toStr = to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        // Верхняя граница — начало следующих суток, чтобы включить весь день.
                        var oneDay = to.AddDays(1);
                        // The end is midnight after the "to" day converted the same way, so a
                        // range from day D to day D covers all 24 local hours.
                        toUtc = DateTime.SpecifyKind(oneDay, DateTimeKind.Utc).AddMinutes(-timezoneOffset);
                    }

                    // Параметр ?posts= ограничивает выборку постами 1..20.
                    if (queryParams.TryGetValue("posts", out var postsRaw) && !string.IsNullOrWhiteSpace(postsRaw))
                    {
                        // Entries are trimmed, and anything non-numeric or outside 1..20 is
                        // dropped before duplicates are removed: "3, 5,abc,25,3" gives [3,5].
                        postsFilter = postsRaw
                            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Select(s => int.TryParse(s, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : -1)
                            .Where(n => n >= 1 && n <= 20)
                            .Distinct()
                            .ToList();
                        if (postsFilter.Count == 0) postsFilter = null; // пустое → без фильтра
                    }

                    // Сортировка: ?order=asc — старые сверху; ?order=desc (дефолт) — новые сверху
                    if (queryParams.TryGetValue("order", out var orderRaw))
                    {
                        // Any order value other than asc or desc leaves the default descending
                        // order.
                        if (string.Equals(orderRaw, "asc", StringComparison.OrdinalIgnoreCase)) sortAsc = true;
                        else if (string.Equals(orderRaw, "desc", StringComparison.OrdinalIgnoreCase)) sortAsc = false;
                    }
                }

                // Если конец не позже начала — берём сутки от начала.
                if (toUtc.HasValue && fromUtc.HasValue && toUtc.Value <= fromUtc.Value)
                {
                    toUtc = fromUtc.Value.AddHours(24);
                }

                // Dates, order and the posts filter are applied only when both from and to parsed.
                // With only one of them, the plain newest-first query is used and the response
                // reports from, to and order as null.
                bool rangeQuery = fromUtc.HasValue && toUtc.HasValue;

                // The post count defaults to 8 and otherwise comes from TotalPosts clamped to
                // 1..20; a status failure is logged and keeps 8.
                var washPostsCount = 8;
                try
                {
                    washPostsCount = Math.Max(1, Math.Min(20, _parkingManager.GetStatus().TotalPosts));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ /api/event-journal washPostsCount: {ex.Message}");
                }

                var allEvents = rangeQuery
                    ? EventJournal.Query(limit, offset, fromUtc, toUtc, sortAsc, postsFilter)
                    : EventJournal.Query(limit, offset, null, null, false, null);

                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                // The reported limit and offset are clamped to 1..1000 and at least 0, while Query
                // receives the values as parsed.
                var json = JsonSerializer.Serialize(new
                {
                    limit = Math.Clamp(limit, 1, 1000),
                    offset = Math.Max(0, offset),
                    from = rangeQuery ? fromStr : null,
                    to = rangeQuery ? toStr : null,
                    order = !rangeQuery ? null : (sortAsc ? "asc" : "desc"),
                    washPostsCount,
                    timezoneOffsetMinutes = timezoneOffset,
                    events = allEvents
                }, options);

                SendResponse(response, "application/json; charset=utf-8", json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка в /api/event-journal: {ex.Message}");
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                // The fallback keeps the normal field names with an empty events array and adds
                // error, so clients can render it the same way as a real reply.
                var fallback = JsonSerializer.Serialize(new
                {
                    limit = 100,
                    offset = 0,
                    from = (string?)null,
                    to = (string?)null,
                    washPostsCount = 8,
                    timezoneOffsetMinutes = TcpPortStorage.LoadCounterResetTimezoneOffset(),
                    events = Array.Empty<EventJournalRow>(),
                    error = "internal_error"
                }, options);
                SendResponse(response, "application/json; charset=utf-8", fallback);
            }
        }

        /// <summary>
        /// Deletes all journal entries. A negative count from ClearAll means failure and is
        /// answered with status 500 and ok=false.
        /// </summary>
        private void ServeEventJournalClear(HttpListenerResponse response)
        {
            try
            {
                var removed = EventJournal.ClearAll();

                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var json = JsonSerializer.Serialize(new
                {
                    removed = removed,
                    ok = removed >= 0
                }, options);

                // The status code is set before SendResponse because it cannot change once the
                // body is written.
                response.StatusCode = removed >= 0 ? 200 : 500;
                SendResponse(response, "application/json; charset=utf-8", json);
                if (removed >= 0) Console.WriteLine($"📓 Журнал: очистка вручную, удалено записей: {removed}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка в /api/event-journal/clear: {ex.Message}");
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                var fallback = JsonSerializer.Serialize(new { removed = 0, ok = false, error = "internal_error" }, options);
                // An exception also answers 500, with removed=0 and an error field.
                response.StatusCode = 500;
                SendResponse(response, "application/json; charset=utf-8", fallback);
            }
        }
    }
}
