/*
 * Serves the JSON endpoints for wash settings, the access password, relay and post-cleaning
 * commands, the C2 settings read, TCP disconnect and wash statistics. Request bodies and responses
 * share CamelCaseOptions. Controller commands are not sent directly: they are queued through
 * _parkingManager as byte arrays whose first byte is the command code. The C2 read then waits for
 * the reply under a decimal key. Handlers that fail pass the exception to ServeApiError, so the
 * client gets an error response instead of a dropped request.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Navigator_Server_v._1._0
{
    // Частичный класс ParkingWebServer — настройки, реле, уборка, входы, чтение настроек (C2), статистика
    public partial class ParkingWebServer
    {
        /// <summary>
        /// Names are matched case-insensitively, so the dashboard's reboot call with "ControllerId"
        /// binds just like "controllerId". Responses are written in camelCase.
        /// </summary>
        private static readonly JsonSerializerOptions CamelCaseOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// One request type serves several endpoints, and each reads only its own fields. Omitted
        /// fields keep these defaults: relaysOnMonitor and inputsOnMonitor true,
        /// minRedSecondsToCountWash 40, reset hour, minute and offset 0.
        /// </summary>
        private sealed class SettingsRequest
        {
            public string? WashName { get; set; }
            public string? Code { get; set; }
            public string? CurrentCode { get; set; }
            public string? NewCode { get; set; }
            public bool RelaysOnMonitor { get; set; } = true;
            public bool InputsOnMonitor { get; set; } = true;
            public int CounterResetHour { get; set; }
            public int CounterResetMinute { get; set; }
            public int CounterResetTimezoneOffset { get; set; }
            public int MinRedSecondsToCountWash { get; set; } = 40;
        }

        /// <summary>
        /// An empty or whitespace body becomes "{}", giving an all-default request. A literal JSON
        /// null turns into an ArgumentException. Malformed JSON throws from Deserialize and is
        /// caught by the calling handler.
        /// </summary>
        private static SettingsRequest ReadSettingsRequest(string requestBody)
            => JsonSerializer.Deserialize<SettingsRequest>(string.IsNullOrWhiteSpace(requestBody) ? "{}" : requestBody, CamelCaseOptions)
               ?? throw new ArgumentException("Неверный формат запроса");

        private void SendJson(HttpListenerResponse response, object value)
            => SendResponse(response, "application/json; charset=utf-8", JsonSerializer.Serialize(value, CamelCaseOptions));

        private void ServeSettings(HttpListenerResponse response)
        {
            var (hour, minute) = TcpPortStorage.LoadCounterResetTime();
            SendJson(response, new
            {
                washName = TcpPortStorage.LoadWashName(),
                relaysOnMonitor = TcpPortStorage.LoadRelaysOnMonitor(),
                inputsOnMonitor = TcpPortStorage.LoadInputsOnMonitor(),
                counterResetHour = hour,
                counterResetMinute = minute,
                counterResetTimezoneOffset = TcpPortStorage.LoadCounterResetTimezoneOffset(),
                minRedSecondsToCountWash = TcpPortStorage.LoadMinRedSecondsToCountWash()
            });
        }

        private void ServeSaveWashName(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var request = ReadSettingsRequest(requestBody);
                TcpPortStorage.SaveWashName((request.WashName ?? "").Trim());
                SendJson(response, new { success = true, message = "Название мойки сохранено", washName = TcpPortStorage.LoadWashName() });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        private void ServeSaveMonitorCode(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var request = ReadSettingsRequest(requestBody);
                // The submitted current password is trimmed before comparison. On a mismatch the
                // stored password is left unchanged and the reply is success:false rather than an
                // error.
                if ((request.CurrentCode ?? "").Trim() != TcpPortStorage.LoadFullMonitoringCode())
                {
                    SendJson(response, new { success = false, message = "Неверный текущий пароль" });
                    return;
                }
                // The new password is stored exactly as sent; null becomes an empty string.
                TcpPortStorage.SaveFullMonitoringCode(request.NewCode ?? "");
                SendJson(response, new { success = true, message = "Пароль доступа сохранён" });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        private void ServeVerifyCode(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var request = ReadSettingsRequest(requestBody);
                // The reply is the same shape for both outcomes; only success and message differ.
                bool ok = (request.Code ?? "").Trim() == TcpPortStorage.LoadFullMonitoringCode();
                SendJson(response, new { success = ok, message = ok ? "Доступ разрешён" : "Неверный пароль" });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        private void ServeSaveExtraSettings(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var r = ReadSettingsRequest(requestBody);
                // Values pass through as parsed, so a body of {} saves relays and inputs on, a
                // reset at 0:00, offset 0 and 40 seconds.
                TcpPortStorage.SaveExtraSettings(r.RelaysOnMonitor, r.CounterResetHour, r.CounterResetMinute,
                    r.CounterResetTimezoneOffset, r.MinRedSecondsToCountWash, r.InputsOnMonitor);
                SendJson(response, new { success = true, message = "Дополнительные настройки сохранены" });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        private void ServeControlRelay(HttpListenerResponse response, string requestBody)
        {
            try
            {
                // The body goes straight to Deserialize without the empty-body substitution, so an
                // empty body throws and ends up in ServeApiError.
                var request = JsonSerializer.Deserialize<RelayControlRequest>(requestBody, CamelCaseOptions);
                if (request == null || string.IsNullOrWhiteSpace(request.ControllerId))
                    throw new ArgumentException("Не указан ControllerId");

                byte controllerId = ConvertControllerIdToByte(request.ControllerId);
                // Queues the frame C5, relay number, then 1 for on or 0 for off. C5 is in
                // ControllerProtocol.CommandsRequiringAck, so it stays queued until confirmed. The
                // reply echoes the request with local time and does not confirm the relay's state.
                _parkingManager.AddCommandToController(controllerId, new byte[] { 0xC5, (byte)request.RelayNumber, (byte)(request.IsActive ? 1 : 0) });
                SendJson(response, new RelayStatus
                {
                    RelayNumber = request.RelayNumber,
                    IsActive = request.IsActive,
                    ControllerId = request.ControllerId,
                    LastChanged = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка управления реле: {ex.Message}");
                ServeApiError(response, ex);
            }
        }

        private void ServeControlPostClean(HttpListenerResponse response, string requestBody)
        {
            try
            {
                var request = JsonSerializer.Deserialize<PostCleanControlRequest>(requestBody, CamelCaseOptions);
                if (request == null || string.IsNullOrWhiteSpace(request.ControllerId))
                    throw new ArgumentException("Не указан ControllerId");

                byte controllerId = ConvertControllerIdToByte(request.ControllerId);
                // Queues CF, post number, then 2 to turn cleaning on or 1 to turn it off. Like C5,
                // CF is in CommandsRequiringAck, and the success reply only means the command was
                // queued.
                _parkingManager.AddCommandToController(controllerId, new byte[] { 0xCF, (byte)request.PostNumber, (byte)(request.Active ? 2 : 1) });
                SendJson(response, new
                {
                    success = true,
                    message = $"Уборка поста {request.PostNumber} {(request.Active ? "включена" : "выключена")} (CF)",
                    controllerId = request.ControllerId,
                    postNumber = request.PostNumber,
                    active = request.Active
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка управления уборкой: {ex.Message}");
                ServeApiError(response, ex);
            }
        }

        /// <summary> Чтение 24 настроек контроллера командой C2; success:false, если ответа нет. </summary>
        private async Task ServeGetControllerSettings(HttpListenerResponse response, string controllerIdQuery)
        {
            try
            {
                byte controllerId = ConvertControllerIdToByte(controllerIdQuery);
                // Ответ C2 сохраняется под десятичным идентификатором ("160")
                string key = controllerId.ToString(CultureInfo.InvariantCulture);
                // The same decimal key must be used to queue the C2 request, to wait for it and to
                // read the result. A mismatched key would make the wait report no answer.
                _parkingManager.AddGetSettingsCommand(controllerId, key);
                // When the wait returns false, the reply is success:false. Otherwise it returns
                // the stored 24 settings together with the 24 field labels.
                if (!await _parkingManager.WaitForSettingsFromController(key))
                {
                    SendJson(response, new { success = false, message = $"Контроллер {key} не ответил на запрос настроек (C2)" });
                    return;
                }
                SendJson(response, new
                {
                    success = true,
                    settings = _parkingManager.GetControllerSettings(key),
                    labels = ControllerProtocol.ConfigBlockFieldLabelsRu
                });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }

        private void ServeTcpDisconnect(HttpListenerResponse response)
        {
            // Drops the current TCP client through _tcpServer. This handler has no catch, and the
            // reply reports success without checking whether a client was connected.
            _tcpServer.DisconnectCurrentClient();
            SendJson(response, new { success = true, message = "Текущий клиент отключён" });
        }

        /// <summary> Помывки за местные сутки from…to (смещение часового пояса из настроек). </summary>
        private void ServeStatsApi(HttpListenerResponse response, string query)
        {
            try
            {
                var q = ParseQueryString(query);
                // Both from and to are required as yyyy-MM-dd. A missing or badly formatted value
                // becomes an ArgumentException and is reported through ServeApiError.
                if (!q.TryGetValue("from", out var fromRaw) || !q.TryGetValue("to", out var toRaw)
                    || !DateTime.TryParseExact(fromRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                    || !DateTime.TryParseExact(toRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                    throw new ArgumentException("Укажите from и to в формате yyyy-MM-dd");

                int timezoneOffset = TcpPortStorage.LoadCounterResetTimezoneOffset();
                // Local dates are turned into UTC by subtracting the stored offset in minutes.
                // With offset 180, local midnight of the from day becomes 21:00 UTC of the day
                // before.
                var fromUtc = DateTime.SpecifyKind(from, DateTimeKind.Utc).AddMinutes(-timezoneOffset);
                // Adding one day makes the to date inclusive: the window runs up to local midnight
                // after it, shifted by the same offset.
                var toUtc = DateTime.SpecifyKind(to.AddDays(1), DateTimeKind.Utc).AddMinutes(-timezoneOffset);
                // periodSeconds is measured only up to now when the range covers today. The
                // Math.Max below keeps a range that starts in the future at 0 instead of going
                // negative.
                var periodEnd = toUtc < DateTime.UtcNow ? toUtc : DateTime.UtcNow;
                var washes = WashStatsDbContext.QueryWashes(fromUtc, toUtc);

                SendJson(response, new
                {
                    events = washes.Select(w => new { washedAt = w.WashedAt, postNumber = w.PostNumber, durationSeconds = w.DurationSeconds, controllerId = w.ControllerId }),
                    total = washes.Count,
                    washPostsCount = Math.Max(1, Math.Min(20, _parkingManager.GetStatus().TotalPosts)),
                    periodSeconds = Math.Max(0, (periodEnd - fromUtc).TotalSeconds),
                    timezoneOffsetMinutes = timezoneOffset
                });
            }
            catch (Exception ex)
            {
                ServeApiError(response, ex);
            }
        }
    }
}
