/*
 * Hosts the HTTP side of the parking server. Start opens an HttpListener and hands it to
 * ListenLoop on a background task. ListenLoop passes each accepted request to HandleRequest on its
 * own task, and HandleRequest routes by method and path to page, JSON and control handlers. Shared
 * helpers encode replies as UTF-8, set the length and close the stream, and map failures to 400,
 * 404 or 500. The listener field is swapped under a lock, so Start, Stop and Restart can be called
 * from outside or from inside a request handler. Small parsers turn query strings, controller ids
 * and light statuses into values for the handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Navigator_Server_v._1._0.Bootloader;

namespace Navigator_Server_v._1._0
{
    public partial class ParkingWebServer
    {
        private readonly ParkingTcpServer _tcpServer;
        private readonly ParkingManager _parkingManager;
        /// <summary>
        /// Built once per web server instance over the same TCP server object, and it survives
        /// Restart because Restart replaces only the listener.
        /// </summary>
        private readonly EvtadorBootloaderService _bootloader;
        private readonly int _port;
        /// <summary>
        /// Guards every read and swap of _listener in Start and Stop; a null _listener means the
        /// web server is stopped.
        /// </summary>
        private readonly object _listenerLock = new object();
        private HttpListener? _listener;

        public ParkingWebServer(ParkingManager parkingManager, ParkingTcpServer tcpServer, int port)
        {
            // Only the parking manager is checked here, so tcpServer may be null, which is why the
            // TCP status handler tests it before use.
            _parkingManager = parkingManager ?? throw new ArgumentNullException(nameof(parkingManager));
            _tcpServer = tcpServer;
            _port = port;
            _bootloader = new EvtadorBootloaderService(tcpServer);
        }

        public void Start()
        {
            lock (_listenerLock)
            {
                // A second Start while running keeps the existing listener and does nothing else.
                if (_listener != null)
                    return;
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://*:{_port}/");
                // If the prefix cannot be bound, this throws before the field is assigned, so
                // _listener stays null and a later Start can try again.
                listener.Start();
                _listener = listener;
                // The loop receives this local instance rather than the field, so after a Restart
                // the old loop ends with its own closed listener and never touches the new one;
                // the task is not awaited and Start returns at once.
                _ = Task.Run(() => ListenLoop(listener));
                Console.WriteLine($"🌐 Веб-сервер запущен: http://localhost:{_port}/");
            }
        }

        public void Stop()
        {
            lock (_listenerLock)
            {
                var listener = _listener;
                // The field is cleared before stopping, so once the lock is released Start sees
                // null and can build a new listener even if Stop or Close failed below.
                _listener = null;
                if (listener == null)
                    return;
                // Stopping the listener makes the pending GetContextAsync in ListenLoop throw,
                // which ends that loop.
                try { listener.Stop(); listener.Close(); }
                catch (Exception ex) { Console.WriteLine($"⚠️ Ошибка остановки веб-сервера: {ex.Message}"); }
                Console.WriteLine("⏹️ Веб-сервер остановлен");
            }
        }

        public void Restart()
        {
            // Stop and Start each take the lock on their own, so Restart is two steps rather than
            // one atomic swap; the new listener uses the same readonly port.
            Stop();
            Start();
        }

        private async Task ListenLoop(HttpListener listener)
        {
            // IsListening turns false after Stop, but a loop already waiting in GetContextAsync is
            // woken only by the exception below.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stop() закрывает слушатель — ожидание запроса завершается исключением
                    break;
                }
                // Each request runs on its own pool task and is not awaited, so a slow handler or
                // body read never delays accepting the next connection; HandleRequest catches its
                // own errors.
                _ = Task.Run(() => HandleRequest(context));
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                // A request without a Url is routed as the root path with an empty query instead
                // of failing.
                string path = request.Url?.AbsolutePath ?? "/";
                string query = request.Url?.Query ?? "";
                string method = request.HttpMethod.ToUpperInvariant();
                // A reverse proxy's prefix, with trailing slashes removed, is passed to the page
                // builders for the links they generate: a header of "/wash/" becomes "/wash", and
                // description.html then gets "/wash/" as its back-link target.
                string pathPrefix = (request.Headers["X-Forwarded-Prefix"] ?? "").TrimEnd('/');
                // An absent controllerId becomes an empty string, and that is what the LED board,
                // traffic light and input endpoints receive.
                string controllerId = ParseQueryParam(query, "controllerId") ?? "";

                // Every matched case returns, so falling out of either switch, or any method other
                // than GET or POST, reaches the 404 below.
                if (method == "GET")
                {
                    switch (path)
                    {
                        case "/":
                        case "/index.html": ServeLedBoardPage(response, pathPrefix, "index.html"); return;
                        case "/monitor.html": ServeLedBoardPage(response, pathPrefix, "monitor.html"); return;
                        case "/stats.html": SendResponse(response, "text/html; charset=utf-8", GenerateStatsHtml(pathPrefix)); return;
                        case "/style.css": ServeBundledFile(response, "style.css", "text/css; charset=utf-8"); return;
                        case "/script.js": ServeBundledFile(response, "script.js", "application/javascript; charset=utf-8"); return;
                        case "/dashboard.html": ServeParkingDashboard(response, pathPrefix); return;
                        case "/tcp-control.html": SendResponse(response, "text/html; charset=utf-8", GenerateTcpControlHtml(pathPrefix)); return;
                        case "/tcp-control.js": ServeTcpControlJavaScript(response); return;
                        case "/led-board.html": ServeLedBoardPage(response, pathPrefix); return;
                        case "/description.html": SendResponse(response, "text/html; charset=utf-8", GetDescriptionHtmlEmbedded(pathPrefix + "/", pathPrefix + "/")); return;
                        case "/api/status": ServeApiStatus(response); return;
                        case "/api/led-board": ServeApiLedBoardJson(response, controllerId); return;
                        case "/api/led-board/flat": ServeApiLedBoardFlatJson(response, controllerId); return;
                        case "/api/led-board/poll": ServeApiLedBoardPoll(response, controllerId); return;
                        case "/api/led-board/text": ServeApiLedBoardDisplayText(response, controllerId); return;
                        case "/api/led-board/html": ServeApiLedBoardDisplayHtml(response, controllerId); return;
                        case "/api/event-journal": ServeEventJournalApi(response, query); return;
                        case "/api/bootloader/status": ServeBootloaderStatus(response); return;
                        case "/api/tcp/status": ServeTcpStatus(response); return;
                        case "/tcp-diagnostic": SendResponse(response, "application/json", _tcpServer.GetTcpInboundDiagnosticJson()); return;
                        case "/api/settings": ServeSettings(response); return;
                        case "/api/traffic-lights": SendJson(response, _parkingManager.GetTrafficLights(controllerId)); return;
                        case "/api/controller-inputs": SendJson(response, new { controllerId, inputs = _parkingManager.GetControllerInputs(controllerId) }); return;
                        case "/api/controller-settings": await ServeGetControllerSettings(response, controllerId); return;
                        case "/api/stats": ServeStatsApi(response, query); return;
                    }
                }
                else if (method == "POST")
                {
                    // Most POST handlers get the whole body as a string read here; the ones given
                    // the request itself read it on their own.
                    switch (path)
                    {
                        case "/api/event-journal/clear": ServeEventJournalClear(response); return;
                        case "/api/controller/reset-spot": ServeControllerResetSpot(response, await ReadBody(request)); return;
                        case "/api/controller/reboot": ServeControllerReboot(response, await ReadBody(request)); return;
                        case "/api/controller-settings": await ServeSaveControllerSettings(response, request); return;
                        case "/api/save-settings": await ServeSaveSettings(response, request); return;
                        case "/api/control/traffic-light": await ServeControlTrafficLight(response, request); return;
                        case "/api/tablo/scan": ServeTabloScan(response, await ReadBody(request)); return;
                        case "/api/tablo/reset": ServeTabloFactoryReset(response, await ReadBody(request)); return;
                        case "/api/tablo/set-addresses": ServeTabloSetAddresses(response, await ReadBody(request)); return;
                        case "/api/bootloader/connect": ServeBootloaderConnect(response, await ReadBody(request)); return;
                        case "/api/bootloader/program": ServeBootloaderProgram(response, await ReadBody(request)); return;
                        case "/api/bootloader/cancel": ServeBootloaderCancel(response, await ReadBody(request)); return;
                        case "/api/tcp/start": await ServeTcpStart(response, request); return;
                        case "/api/tcp/stop": ServeTcpStop(response); return;
                        case "/api/tcp/restart-web": ServeTcpRestartWebServer(response); return;
                        case "/api/tcp/disconnect": ServeTcpDisconnect(response); return;
                        case "/api/control/relay": ServeControlRelay(response, await ReadBody(request)); return;
                        case "/api/control/post-clean": ServeControlPostClean(response, await ReadBody(request)); return;
                        case "/api/settings/wash-name": ServeSaveWashName(response, await ReadBody(request)); return;
                        case "/api/settings/monitor-code": ServeSaveMonitorCode(response, await ReadBody(request)); return;
                        case "/api/settings/verify-code": ServeVerifyCode(response, await ReadBody(request)); return;
                        case "/api/settings/extra": ServeSaveExtraSettings(response, await ReadBody(request)); return;
                    }
                }

                ServeNotFound(response);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка обработки запроса {request.Url}: {ex.Message}");
                // Any exception from routing, body reading or a handler becomes a 500 JSON reply;
                // if the handler had already sent its response, SendResponse only logs this second
                // attempt.
                ServeError(response, ex);
            }
        }

        /// <summary> Файл рядом с исполняемым файлом как есть (стили, скрипт). </summary>
        private static void ServeBundledFile(HttpListenerResponse response, string fileName, string contentType)
        {
            // A null result means the file could not be read, and that is reported as 404.
            var text = TryReadBundledFile(fileName);
            if (text == null)
                ServeNotFound(response);
            else
                SendResponse(response, contentType, text);
        }

        private static async Task<string> ReadBody(HttpListenerRequest request)
        {
            // Decodes with the encoding the client declared rather than forcing UTF-8, and reads
            // the whole body into memory before any handler sees it.
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            return await reader.ReadToEndAsync();
        }

        /// <summary>
        /// Ответ в UTF-8. Код и заголовки, выставленные до вызова, сохраняются; повторная отправка
        /// в уже закрытый ответ только пишется в консоль.
        /// </summary>
        private static void SendResponse(HttpListenerResponse response, string contentType, string text)
        {
            try
            {
                // Null text is sent as an empty body.
                byte[] buffer = Encoding.UTF8.GetBytes(text ?? "");
                // A charset is appended only when the caller gave none: "application/json" becomes
                // "application/json; charset=utf-8".
                response.ContentType = contentType.Contains("charset", StringComparison.OrdinalIgnoreCase)
                    ? contentType
                    : contentType + "; charset=utf-8";
                response.ContentEncoding = Encoding.UTF8;
                // The length is the UTF-8 byte count, not the character count; the six Cyrillic
                // letters of a word like "Ошибка" take 12 bytes.
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                // Closing the stream completes the response, so any later write to the same
                // response throws and is caught below.
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ответ не отправлен: {ex.Message}");
            }
        }

        /// <summary> HTTP 500, JSON success:false. </summary>
        private static void ServeError(HttpListenerResponse response, Exception ex) => ServeFailure(response, 500, ex);

        /// <summary> HTTP 400, JSON success:false с сообщением. </summary>
        private static void ServeApiError(HttpListenerResponse response, Exception ex) => ServeFailure(response, 400, ex);

        private static void ServeFailure(HttpListenerResponse response, int statusCode, Exception ex)
        {
            try { response.StatusCode = statusCode; } catch { /* ответ уже отправлен */ }
            // The body carries only the exception message and the local time as HH:mm:ss, with no
            // stack trace.
            SendResponse(response, "application/json", JsonSerializer.Serialize(new
            {
                success = false,
                message = ex.Message,
                timestamp = DateTime.Now.ToString("HH:mm:ss")
            }));
        }

        private static void ServeNotFound(HttpListenerResponse response)
        {
            try { response.StatusCode = 404; } catch { /* ответ уже отправлен */ }
            SendResponse(response, "text/plain; charset=utf-8", "404 — страница не найдена");
        }

        private static Dictionary<string, string> ParseQueryString(string query)
        {
            // Keys compare case-insensitively, so "ID" and "id" are the same parameter.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A leading '?' is dropped, and empty pieces from "&&" or a trailing '&' are skipped.
            foreach (string part in (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the first '=' only keeps any further '=' inside the value.
                var kv = part.Split('=', 2);
                string key = Uri.UnescapeDataString(kv[0]);
                // The first occurrence of a key wins, a key without '=' maps to an empty string,
                // and '+' becomes a space only in values: "?a=1&A=2&b&c=x+y" gives a="1", b="",
                // c="x y".
                if (!result.ContainsKey(key))
                    result[key] = kv.Length == 2 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        /// <summary>
        /// "0x10" — шестнадцатеричный; "16" — десятичный (тот же адрес); иначе шестнадцатеричный ("A0" → 160).
        /// </summary>
        private static byte ConvertControllerIdToByte(string controllerId)
        {
            // Null and surrounding spaces are tolerated; an empty id fails every parse below and
            // ends in the exception.
            string s = (controllerId ?? "").Trim();
            // "0x1F" gives 31. If the text after 0x is not valid hex, the later branches still try
            // the whole string and fail, since 'x' is neither a decimal digit nor a hex digit.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && byte.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
                return hex;
            // An all-digit id is read only as decimal: "10" gives 10, not 16, and "300" overflows
            // a byte and throws instead of being retried as hex. Anything containing letters goes
            // to the hex branch, so "1A" gives 26.
            if (s.Length > 0 && s.All(char.IsAsciiDigit))
            {
                if (byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var dec))
                    return dec;
            }
            else if (byte.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var plainHex))
                return plainHex;
            throw new ArgumentException($"Неверный идентификатор контроллера: '{controllerId}'");
        }

        /// <summary> Статус светофора с сайта: green → 1, red → 2, red_cross → 3, иначе 0. </summary>
        private static byte ConvertStatusToByte(string status)
        {
            // Trimmed and case-insensitive, so " Green " gives 1; null, empty or any other word
            // gives 0.
            return (status ?? "").Trim().ToLowerInvariant() switch
            {
                "green" => 1,
                "red" => 2,
                "red_cross" => 3,
                _ => 0
            };
        }
    }
}
