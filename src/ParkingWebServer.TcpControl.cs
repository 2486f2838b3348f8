/*
 * Serves the control page and the JSON POST handlers behind it: restarting the TCP listener on a
 * chosen port, and turning traffic-light, controller-settings and C1 requests into byte commands.
 * The handlers read the whole request body and deserialize it case-insensitively. They then
 * validate or clamp the fields and either restart _tcpServer or pass a command array to
 * _parkingManager.AddCommandToController; none of them writes to a controller socket itself. Every
 * handler replies with a JSON object holding at least Success and Time. Any exception thrown
 * inside its try becomes a Success = false reply through SendResponse. The generated page loads
 * its only script, script.js, from the same path prefix as its links.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Navigator_Server_v._1._0
{
    // Частичный класс ParkingWebServer - методы для tcp-control.html
    public partial class ParkingWebServer
    {
        // Обработка запуска TCP сервера
        private async Task ServeTcpStart(HttpListenerResponse response, HttpListenerRequest request)
        {
            // Body reading, parsing and validation all run inside this try, so the client gets a
            // JSON reply on any failure, and the catch reports the listener state as it is at that
            // moment.
            try
            {
                // request.ContentEncoding is used to decode the body, so a client that declares
                // another charset is still read correctly; disposing the reader also disposes the
                // request stream.
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    // A body of only whitespace is not caught by IsNullOrEmpty below, so it
                    // reaches the JSON parser, throws JsonException and falls to the regex, which
                    // finds nothing, leaving the default port.
                    var requestBody = await reader.ReadToEndAsync();
                    Console.WriteLine($"📨 Получен запрос на запуск TCP сервера: {requestBody}");

                    // 0 means no port found yet; any value still at or below 0 after parsing is
                    // replaced by the default below.
                    int port = 0;

                    // Пробуем разные форматы
                    if (!string.IsNullOrEmpty(requestBody))
                    {
                        // There are two parse attempts: typed deserialization first, and a regex
                        // scan only when the text is not valid JSON. An empty or null body skips
                        // both and goes straight to the default.
                        try
                        {
                            // Пробуем десериализовать как JSON объект
                            var jsonOptions = new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true,
                                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                            };

                            // Deserializes into TcpRestartRequest even though this handler starts
                            // the server; only its Port is read, so a body such as {"port": 5000}
                            // yields 5000.
                            var requestData = JsonSerializer.Deserialize<TcpRestartRequest>(requestBody, jsonOptions);
                            // Deserialize returns null for the literal body null, which is only
                            // logged and then falls through to the default port.
                            if (requestData != null)
                            {
                                // Port is taken as sent, including 0 or negative values, which the
                                // default check below then replaces.
                                port = requestData.Port;
                                Console.WriteLine($"📊 Порт из JSON: {port}");
                            }
                            else
                            {
                                Console.WriteLine("⚠️ Не удалось десериализовать JSON");
                            }
                        }
                        catch (JsonException jsonEx)
                        {
                            // Only JsonException leads to the fallback. A port sent as a string,
                            // e.g. {"port":"5000"}, throws here too, because the options do not
                            // allow reading numbers from strings.
                            Console.WriteLine($"❌ Ошибка десериализации JSON: {jsonEx.Message}");

                            // Пробуем вручную извлечь порт из строки
                            var portMatch = System.Text.RegularExpressions.Regex.Match(requestBody, @"""port""\s*:\s*(\d+)");
                            // The pattern needs the key spelled "port" in lower case, followed by
                            // an unquoted run of digits. Truncated text like {"port": 5000, yields
                            // 5000, while {"port":"5000"} does not match. int.TryParse also fails
                            // for digit runs too large for int, e.g. 99999999999, so port stays 0.
                            if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out int manualPort))
                            {
                                port = manualPort;
                                Console.WriteLine($"📊 Порт из ручного парсинга: {port}");
                            }
                        }
                    }

                    // Устанавливаем порт по умолчанию, если не удалось распарсить
                    if (port <= 0)
                    {
                        // The default applies to empty bodies, unparsable text and any parsed
                        // value of 0 or below, such as -5.
                        port = 22026;
                        Console.WriteLine($"📊 Используем стандартный порт: {port}");
                    }

                    // Валидация порта
                    if (port < 1 || port > 65535)
                    {
                        // Non-positive values were already replaced, so only parsed values above
                        // 65535, e.g. 70000, reach this throw. The running listener is left
                        // untouched because stopping happens only after this check.
                        throw new ArgumentException($"Неверный порт: {port}. Допустимый диапазон: 1-65535");
                    }

                    Console.WriteLine($"🚀 Запуск TCP сервера на порту {port}...");

                    // Останавливаем существующий сервер, если он работает
                    if (_tcpServer.IsRunning)
                    {
                        // The same _tcpServer object is stopped, re-ported and started again
                        // rather than replaced. A request carrying the current port therefore
                        // still restarts the listener.
                        Console.WriteLine($"⏹️ Останавливаем текущий сервер на порту {_tcpServer.Port}");
                        _tcpServer.Stop();
                        // Даем время на полную остановку и освобождение порта
                        await Task.Delay(300);
                    }

                    // Обновляем порт и запускаем
                    _tcpServer.SetPort(port);
                    // Start runs before SavePort, so the port is persisted only when Start returns
                    // without throwing. If Start throws, the old listener has already been stopped
                    // and stays stopped, and SavePort is not called.
                    _tcpServer.Start();
                    TcpPortStorage.SavePort(port);

                    // Даем время на запуск слушателя
                    await Task.Delay(100);

                    // Port and IsRunning are read back from _tcpServer after the short pause
                    // rather than echoing the requested port, so the page shows the listener's own
                    // state at that moment; Time is local time as HH:mm:ss.
                    var result = new
                    {
                        Success = true,
                        Message = $"TCP сервер запущен на порту {_tcpServer.Port}",
                        Port = _tcpServer.Port,
                        IsRunning = _tcpServer.IsRunning,
                        Time = DateTime.Now.ToString("HH:mm:ss")
                    };

                    // Serialize without options keeps the property names as declared (Success,
                    // Port, IsRunning), unlike the camelCase policy given for reading.
                    var json = JsonSerializer.Serialize(result);
                    SendResponse(response, "application/json", json);

                    Console.WriteLine($"✅ Запуск завершен. Текущий порт сервера: {_tcpServer.Port}, работает: {_tcpServer.IsRunning}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка запуска TCP сервера: {ex.Message}");

                // The null-conditional reads keep the error reply buildable even when _tcpServer
                // is null, falling back to port 0 and not running.
                var error = new
                {
                    Success = false,
                    Message = "Ошибка: " + ex.Message,
                    Port = _tcpServer?.Port ?? 0,
                    IsRunning = _tcpServer?.IsRunning ?? false,
                    Time = DateTime.Now.ToString("HH:mm:ss")
                };
                // The error reply has the same fields as the success reply, so the page can read
                // Port and IsRunning from either one.
                var json = JsonSerializer.Serialize(error);
                SendResponse(response, "application/json", json);
            }
        }

        // Генерация HTML для страницы управления TCP сервером.
        // pathPrefix — префикс пути реверс-прокси на проде (например "/MainMonitor") для абсолютных ссылок; иначе навигация и переход вернут 404.
        private string GenerateTcpControlHtml(string pathPrefix = "")
        {
            // A null pathPrefix is normalized to an empty string here, so in that case every link
            // below is root-relative.
            string prefix = string.IsNullOrEmpty(pathPrefix) ? "" : pathPrefix;
            // With a prefix of /app this gives /app/dashboard.html; with no prefix it gives
            // /dashboard.html, and hrefLed is built the same way.
            string hrefDashboard = string.IsNullOrEmpty(prefix) ? "/dashboard.html" : (prefix + "/dashboard.html");
            string hrefLed = string.IsNullOrEmpty(prefix) ? "/led-board.html" : (prefix + "/led-board.html");

            // In this interpolated verbatim string a doubled quote emits one quote, and
            // {{{{Post1}}}} emits {{Post1}} on the page; the only interpolated values are prefix
            // and the two hrefs. The page defines none of its onclick functions and sets
            // window.BASE_PATH before loading {prefix}/script.js. Timezone option values are
            // offsets in minutes, e.g. UTC+3 is 180. Initial values are fixed here: minimum red
            // time 0:40, reset time 0:00, four table rows, and the flash button disabled.
            return $@"
                 <!DOCTYPE html>
                <html lang=""ru"">
                <head>
                    <meta charset=""UTF-8"">
                    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
                    <title>Управление</title>
                <link rel=""stylesheet"" href=""{prefix}/style.css"">
                <script>window.BASE_PATH = ""{prefix}"";</script>
       
                </head>
             <body>
                    <div class=""container"">
                        <header>
                         <h1>Управление</h1>
                         <a href=""{hrefDashboard}"" class=""header-monitor-link"" title=""Назад к полному мониторингу"">💻 Назад к мониторингу</a>
                         <a href=""{hrefLed}"" class=""header-monitor-link"" title=""Данные для LED-видеотабло"">📺 Табло LED</a>
                     </header>

                        <div class=""tcp-control"">
                        <section class=""settings-card settings-card-tcp"" aria-label=""Настройки TCP"">
                            <h2 class=""settings-card-title"">Настройки TCP</h2>
                            <div id=""tcpStatus"" class=""tcp-status"">
                                <h3>Статус загрузки...</h3>
                            </div>
                            <div class=""form-group"">
                                <label for=""portInput"">Порт TCP сервера:</label>
                                <input type=""number"" id=""portInput"" min=""1024"" max=""65535"" placeholder=""Введите номер порта (1024-65535)"" autocomplete=""off"">
                                <div class=""port-note"">Допустимый диапазон: 1024-65535</div>
                            </div>
                            <div class=""button-group"">
                                <button id=""startBtn"" class=""btn-start"" onclick=""startTcpServer()"">Запустить</button>
                                <button id=""stopBtn"" class=""btn-stop"" onclick=""stopTcpServer()"">Остановить</button>
                                <button id=""restartWebServerBtn"" class=""btn-restart"" onclick=""restartWebServer()"" title=""Перезапустить веб-сервер"">🔄 Перезапуск веб-сервера</button>
                            </div>
                            <div class=""log-output"" id=""logOutput""></div>
                        </section>

                        <section class=""settings-card settings-card-name"" aria-label=""Название мойки"">
                            <h2 class=""settings-card-title"">Название мойки</h2>
                            <div class=""form-group"">
                                <label for=""washNameInput"">Название мойки:</label>
                                <input type=""text"" id=""washNameInput"" placeholder=""Например: Автомойка ТехноМой"" autocomplete=""off"">
                                <button type=""button"" id=""saveWashNameBtn"" class=""btn-save-wash"" onclick=""saveWashName()"">Сохранить название</button>
                            </div>
                        </section>

                        <section class=""settings-card settings-card-code"" aria-label=""Пароль доступа"">
                            <h2 class=""settings-card-title"">Пароль доступа</h2>
                            <div class=""form-group"">
                                <label>Пароль доступа к полному мониторингу (4 символа):</label>
                                <div class=""code-access-fields"">
                                    <label class=""code-field""><span class=""code-field-label"">Текущий пароль:</span> <input type=""text"" id=""monitorCodeCurrent"" maxlength=""4"" placeholder=""0000"" autocomplete=""off""></label>
                                    <label class=""code-field""><span class=""code-field-label"">Новый пароль:</span> <input type=""text"" id=""monitorCodeNew"" maxlength=""4"" placeholder=""4 символа"" autocomplete=""off""></label>
                                </div>
                                <button type=""button"" id=""saveMonitorCodeBtn"" class=""btn-save-wash"" onclick=""saveMonitorCode()"">Сохранить пароль</button>
                                <span id=""monitorCodeMessage"" class=""code-message""></span>
                            </div>
                        </section>

                        <section class=""settings-card settings-card-extra"" aria-label=""Дополнительные настройки"">
                            <h2 class=""settings-card-title"">Дополнительные настройки</h2>
                            <div class=""form-group"">
                                <label class=""checkbox-label"">
                                    <input type=""checkbox"" id=""relaysOnMonitorCheckbox"" checked>
                                    Реле на мониторинге оператора
                                </label>
                                <p class=""form-hint"">Если галочка стоит — на странице мониторинга оператора отображаются реле; если снята — реле скрыты.</p>
                            </div>
                            <div class=""form-group"">
                                <label class=""checkbox-label"">
                                    <input type=""checkbox"" id=""inputsOnMonitorCheckbox"" checked>
                                    Входы на мониторинге оператора
                                </label>
                                <p class=""form-hint"">Если галочка стоит — на странице мониторинга оператора отображаются входы контроллера; если снята — входы скрыты.</p>
                            </div>
                            <div class=""form-group"">
                                <label for=""counterResetTimezone"">Часовой пояс БСР (в этом поясе задаётся время обнуления):</label>
                                <select id=""counterResetTimezone"" class=""counter-reset-timezone"" title=""Часовой пояс контроллера БСР"">
                                    <option value=""0"">UTC</option>
                                    <option value=""60"">UTC+1</option>
                                    <option value=""120"">UTC+2</option>
                                    <option value=""180"">UTC+3 (МСК)</option>
                                    <option value=""240"">UTC+4</option>
                                    <option value=""300"">UTC+5 (Екатеринбург)</option>
                                    <option value=""360"">UTC+6</option>
                                    <option value=""420"">UTC+7</option>
                                    <option value=""480"">UTC+8</option>
                                    <option value=""540"">UTC+9</option>
                                    <option value=""600"">UTC+10</option>
                                    <option value=""660"">UTC+11</option>
                                    <option value=""720"">UTC+12</option>
                                    <option value=""-60"">UTC-1</option>
                                    <option value=""-120"">UTC-2</option>
                                    <option value=""-180"">UTC-3</option>
                                    <option value=""-240"">UTC-4</option>
                                    <option value=""-300"">UTC-5</option>
                                    <option value=""-360"">UTC-6</option>
                                    <option value=""-420"">UTC-7</option>
                                    <option value=""-480"">UTC-8</option>
                                    <option value=""-540"">UTC-9</option>
                                    <option value=""-600"">UTC-10</option>
                                    <option value=""-660"">UTC-11</option>
                                    <option value=""-720"">UTC-12</option>
                                </select>
                            </div>
                            <div class=""form-group"">
                                <label for=""minRedMinutes"">Минимальное время красного светофора для учёта помывки:</label>
                                <div class=""counter-reset-fields"">
                                    <input type=""number"" id=""minRedMinutes"" min=""0"" max=""30"" value=""0"" placeholder=""Мин"" title=""Минуты (0–30)"">
                                    <span class=""counter-reset-sep"">:</span>
                                    <input type=""number"" id=""minRedSeconds"" min=""0"" max=""59"" value=""40"" placeholder=""Сек"" title=""Секунды (0–59)"">
                                </div>
                                <p class=""form-hint"">Помывка учитывается только если светофор был красным не менее этого времени, затем переключился на зелёный. Диапазон: 3 сек – 30 мин.</p>
                            </div>
                            <div class=""form-group"">
                                <label for=""counterResetHour"">Время обнуления счётчика машин (час и минута по времени БСР):</label>
                                <div class=""counter-reset-fields"">
                                    <input type=""number"" id=""counterResetHour"" min=""0"" max=""23"" value=""0"" placeholder=""Час"" title=""Час (0–23)"">
                                    <span class=""counter-reset-sep"">:</span>
                                    <input type=""number"" id=""counterResetMinute"" min=""0"" max=""59"" value=""0"" placeholder=""Мин"" title=""Минута (0–59)"">
                                </div>
                                <p class=""form-hint"">В выбранном часовом поясе БСР в это время каждый день счётчик «Помыто за сутки» обнуляется.</p>
                                <button type=""button"" id=""saveExtraSettingsBtn"" class=""btn-save-wash"" onclick=""saveExtraSettings()"">Сохранить</button>
                                <span id=""extraSettingsMessage"" class=""code-message""></span>
                            </div>
                        </section>

                        <section class=""settings-card settings-card-tablo"" aria-label=""Настройка табlo"">
                            <h2 class=""settings-card-title"">Настройка табlo</h2>
                            <div class=""form-group"">
                                <label>Подключённый контроллер:</label>
                                <p id=""tabloControllerDisplay"" class=""tablo-controller-display"">—</p>
                                <input type=""hidden"" id=""tabloControllerId"" value="""">
                            </div>
                            <div class=""form-group tablo-actions"">
                                <button type=""button"" id=""tabloScanBtn"" class=""btn-save-wash"" onclick=""tabloScanAddresses()"">Показать адреса</button>
                            </div>
                            <div class=""form-group"">
                                <label for=""tabloRowCount"">Число строк табlo (1–16):</label>
                                <input type=""number"" id=""tabloRowCount"" min=""1"" max=""16"" value=""4"" class=""tablo-post-count-input"">
                                <button type=""button"" class=""btn-save-wash tablo-rebuild-btn"" onclick=""tabloRebuildAddressTable()"">Обновить таблицу</button>
                            </div>
                            <div class=""tablo-address-table-wrap"">
                                <table class=""tablo-address-table"" id=""tabloAddressTable"">
                                    <thead>
                                        <tr>
                                            <th>№</th>
                                            <th>Адр.</th>
                                            <th>Пост 1</th>
                                            <th>Пост 2</th>
                                            <th></th>
                                        </tr>
                                    </thead>
                                    <tbody id=""tabloAddressTableBody""></tbody>
                                </table>
                            </div>
                            <div class=""form-group"">
                                <span id=""tabloSettingsMessage"" class=""code-message""></span>
                            </div>
                            <p class=""form-hint"">Для LED-видеотабло (Huidu): страница <a href=""{hrefLed}"">Табло LED</a> — URL опроса и шаблон {{{{Post1}}}}…{{{{PostN}}}}.</p>
                        </section>

                        <section class=""settings-card settings-card-bootloader"" aria-label=""Прошивка контроллера"">
                            <h2 class=""settings-card-title"">Прошивка контроллера (Ethernet 2400)</h2>
                            <p class=""form-hint"">БСР-5.2 Автомойка через USR-K7 (UART 2400). «Подключить» шлёт <code>FF [адр] A9 CD + CRC</code>, затем Identify <code>FF [адр] B0 …</code>. Адрес можно задать вручную (если слетел с A0).</p>
                            <div class=""form-group bootloader-status-row"">
                                <div>
                                    <label>Контроллер (TCP):</label>
                                    <p id=""bootloaderControllerDisplay"" class=""tablo-controller-display"">—</p>
                                </div>
                                <div>
                                    <label for=""bootloaderUartAddress"">Адрес UART (hex):</label>
                                    <input type=""text"" id=""bootloaderUartAddress"" class=""bootloader-uart-input"" maxlength=""4"" placeholder=""A0"" value=""A0"" title=""Адрес в командах boot, напр. A0 или 01"">
                                </div>
                                <div>
                                    <label>Бутлоадер:</label>
                                    <p id=""bootloaderBootStatus"" class=""bootloader-boot-status"">Ожидание…</p>
                                </div>
                            </div>
                            <div class=""form-group"">
                                <label>Файл прошивки:</label>
                                <p id=""bootloaderHexFileName"" class=""bootloader-hex-name"">Файл не выбран</p>
                                <input type=""file"" id=""bootloaderHexFile"" accept="".hex,.HEX"" hidden>
                            </div>
                            <div class=""form-group bootloader-options"">
                                <label class=""checkbox-label"">
                                    <input type=""checkbox"" id=""bootloaderErase"">
                                    Стереть приложение перед записью
                                </label>
                                <label class=""checkbox-label"">
                                    <input type=""checkbox"" id=""bootloaderVerify"" checked>
                                    Проверить после записи (0xB2)
                                </label>
                                <label class=""checkbox-label"">
                                    <input type=""checkbox"" id=""bootloaderGoApp"" checked>
                                    Запустить приложение после прошивки
                                </label>
                            </div>
                            <div class=""button-group bootloader-actions"">
                                <button type=""button"" id=""bootloaderConnectBtn"" class=""btn-save-wash bootloader-btn"" onclick=""bootloaderConnect()"">Подключить</button>
                                <button type=""button"" id=""bootloaderPickFileBtn"" class=""btn-save-wash bootloader-btn"" onclick=""bootloaderPickFile()"">Выбрать файл</button>
                                <button type=""button"" id=""bootloaderProgramBtn"" class=""btn-bootloader-flash bootloader-btn"" onclick=""bootloaderProgram()"" disabled title=""Сначала подключите бутлоадер и выберите файл .hex"">Прошить</button>
                            </div>
                            <div class=""button-group bootloader-actions-secondary"">
                                <button type=""button"" id=""bootloaderCancelBtn"" class=""btn-stop"" onclick=""bootloaderCancel()"" title=""Отменить прошивку и вывести контроллер из boot (команда 0xB3)"">Отмена</button>
                            </div>
                            <div class=""bootloader-progress-wrap"">
                                <progress id=""bootloaderProgress"" max=""100"" value=""0""></progress>
                                <span id=""bootloaderProgressText"" class=""bootloader-progress-text""></span>
                            </div>
                            <div class=""bootloader-log"" id=""bootloaderLog""></div>
                            <span id=""bootloaderMessage"" class=""code-message""></span>
                        </section>
                    </div>
                </div>

                <footer class=""app-footer"">© ТехноМой <a href=""https://www.washvendor.example"" target=""_blank"" rel=""noopener"">www.washvendor.example</a></footer>
                <script src=""{prefix}/script.js""></script>
                 </body>
                </html>
            ";
        }

        // Заглушка для tcp-control.js: основной код страницы находится в script.js
        private string GetTcpControlJavaScript()
        {
            // The returned text holds only comments and one console.log call, so serving it
            // defines no functions and changes nothing on the page.
            return @"    // Этот файл больше не используется
    // Основной JavaScript находится в script.js
       console.log('tcp-control.js загружен (перенаправление к основному коду)');

       // Если нужны специфичные функции для tcp-control.html, они должны быть в script.js";
        }

        // Обработка управления светофором
        private async Task ServeControlTrafficLight(HttpListenerResponse response, HttpListenerRequest request)
        {
            // Checks run in a fixed order: missing ControllerId, then controller-id conversion,
            // then the light-number range, then status conversion. The first failure becomes the
            // error reply, and nothing is queued or journaled.
            try
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var requestBody = await reader.ReadToEndAsync();
                    Console.WriteLine($"📨 Получен запрос управления светофором: {requestBody}");

                    // With PropertyNameCaseInsensitive set, controllerId, ControllerId and
                    // CONTROLLERID all bind to the same property; the naming policy only matters
                    // for names this options object writes.
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };

                    // A malformed or empty body throws JsonException here; unlike ServeTcpStart
                    // there is no fallback parse.
                    var requestData = JsonSerializer.Deserialize<TrafficLightControlRequest>(requestBody, jsonOptions);

                    // A body of null, or one whose ControllerId is missing or empty, stops here.
                    if (requestData == null || string.IsNullOrEmpty(requestData.ControllerId))
                    {
                        throw new ArgumentException("Не указан ControllerId");
                    }

                    Console.WriteLine($"🚦 Управление светофором: Контроллер {requestData.ControllerId}, Светофор {requestData.LightNumber}, Статус {requestData.Status}");

                    // Конвертируем в нужные типы
                    byte controllerId = ConvertControllerIdToByte(requestData.ControllerId);

                    // Проверяем допустимость номера светофора
                    if (requestData.LightNumber < 1 || requestData.LightNumber > 20)
                    {
                        // The range is checked on the integer before the (byte) cast below, so a
                        // value like 260 is rejected rather than wrapping to 4.
                        throw new ArgumentException($"Номер светофора должен быть от 1 до 20. Получено: {requestData.LightNumber}");
                    }

                    // ConvertStatusToByte receives the raw Status text, and the log line after it
                    // records the byte it chose, which helps trace requests with an unexpected
                    // status.
                    byte status = ConvertStatusToByte(requestData.Status);

                    Console.WriteLine($"🔧 Конвертация статуса: '{requestData.Status}' -> 0x{status:X2}");

                    // Создаем команду: 0xc4 nn SS
                    byte[] command = new byte[3];
                    command[0] = 0xc4;              // Команда управления светофором
                    // The light number is written as a binary byte: light 12 becomes 0x0C and
                    // light 20 becomes 0x14.
                    command[1] = (byte)requestData.LightNumber;  // Светофор № nn (01-20)
                    command[2] = status;            // Состояние светофора SS (30, 40, 50, 90)

                    Console.WriteLine($"📤 Создана команда управления светофором: " +
                                      $"0x{command[0]:X2} {command[1]:X2} {command[2]:X2}");

                    // sessionReady only changes the log line and the reply text; the command is
                    // queued the same way whether or not a session is ready. The null check makes
                    // it false when _tcpServer is null.
                    bool sessionReady = _tcpServer != null && _tcpServer.IsControllerSessionReady(controllerId);

                    // Всегда в очередь — уйдёт после ответа на C9 в цикле опроса (как конфиг).
                    if (_parkingManager != null)
                    {
                        // The command is queued before the journal entry is written. If
                        // EventJournal.Append throws, the command stays queued while the client
                        // receives an error reply.
                        _parkingManager.AddCommandToController(controllerId, command);
                        EventJournal.Append("web", "web_traffic_light",
                            JournalSummaryRu.WebTrafficLightCommand(requestData.LightNumber, requestData.Status),
                            requestData.LightNumber);
                        if (!sessionReady)
                        {
                            Console.WriteLine(
                                "ℹ️ Нет активного TCP к контроллеру — команда в очереди до подключения.");
                        }
                    }
                    else
                    {
                        // Reached only when _parkingManager is null; no command is queued and no
                        // journal entry is written.
                        throw new InvalidOperationException("ParkingManager не инициализирован");
                    }

                    // QueuedForNextPoll carries sessionReady, so it is false while the command
                    // waits for a connection, even though Success is true and the command was
                    // queued in both cases. Command prints only the first byte with 0x, e.g. "0xC4
                    // 05 40" for light 5 with status byte 0x40.
                    var result = new
                    {
                        Success = true,
                        QueuedForNextPoll = sessionReady,
                        Message = sessionReady
                            ? $"Команда управления светофором {requestData.LightNumber} поставлена в очередь (статус: {requestData.Status}); отправка в цикле опроса (после ответа на C9)."
                            : $"Команда в очереди до подключения TCP; после связи уйдёт в цикле опроса (C9).",
                        ControllerId = requestData.ControllerId,
                        LightNumber = requestData.LightNumber,
                        Status = requestData.Status,
                        Command = $"0x{command[0]:X2} {command[1]:X2} {command[2]:X2}",
                        Time = DateTime.Now.ToString("HH:mm:ss")
                    };

                    var json = JsonSerializer.Serialize(result);
                    SendResponse(response, "application/json", json);

                    Console.WriteLine($"✅ Ответ отправлен клиенту");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка управления светофором: {ex.Message}");
                // This handler also logs the stack trace, but the error reply carries only the
                // message and the time.
                Console.WriteLine($"Stack Trace: {ex.StackTrace}");

                var error = new
                {
                    Success = false,
                    Message = "Ошибка управления светофором: " + ex.Message,
                    Time = DateTime.Now.ToString("HH:mm:ss")
                };
                var json = JsonSerializer.Serialize(error);
                SendResponse(response, "application/json", json);
            }
        }

        // Обработка сохранения настроек контроллера
        private async Task ServeSaveControllerSettings(HttpListenerResponse response, HttpListenerRequest request)
        {
            // Any failure in the try yields the error reply. The command is queued before the
            // settings update, so if UpdateControllerSettings throws, the command stays queued
            // while the client sees an error.
            try
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var requestBody = await reader.ReadToEndAsync();
                    Console.WriteLine($"📨 Получен запрос сохранения настроек контроллера: {requestBody}");

                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };

                    // Settings is read as a map whose keys setting1 to setting24 hold integer
                    // values; no other keys are read.
                    var requestData = JsonSerializer.Deserialize<SaveControllerSettingsRequest>(requestBody, jsonOptions);

                    // The null-conditional test rejects both a null body and a missing
                    // ControllerId; an empty ControllerId passes and is left to
                    // ConvertControllerIdToByte.
                    if (requestData?.ControllerId == null)
                    {
                        throw new ArgumentException("Неверный формат запроса");
                    }

                    Console.WriteLine($"💾 Сохранение настроек контроллера {requestData.ControllerId}");

                    // Конвертируем HEX вместо десятичного
                    byte controllerId = ConvertControllerIdToByte(requestData.ControllerId);
                    
                    // Для настроек контроллера используем ВЫСОКОСКОРОСТНЫЙ формат (24 байта)
                    int settingsCount = 24; // Всегда используем высокоскоростной формат
                    
                    // The frame is 25 bytes: the 0xC3 code, then setting1 at index 1 through
                    // setting24 at index 24.
                    byte[] command = new byte[1 + settingsCount]; // Команда + только настройки
                    command[0] = 0xc3; // Команда "изменить настройки"

                    // Заполняем настройки только из запроса (без чтения от контроллера)
                    for (int i = 0; i < settingsCount; i++)
                    {
                        string settingKey = $"setting{i + 1}";
                        // Missing keys, or a null Settings map, leave their byte at 0. A request
                        // without Settings therefore still queues a full 25-byte command with
                        // every setting byte zero.
                        byte settingValue = 0; // По умолчанию нулевые значения

                        // Значения из запроса (игнорируем строку для HEX-адреса)
                        if (requestData.Settings != null && requestData.Settings.TryGetValue(settingKey, out int value))
                        {
                            // Masking keeps only the low 8 bits, so out-of-range values wrap
                            // instead of failing: 300 becomes 0x2C and -1 becomes 0xFF.
                            settingValue = (byte)(value & 0xFF);
                            Console.WriteLine($"  {settingKey}: {value} -> 0x{settingValue:X2}");
                        }

                        command[1 + i] = settingValue; // +1 для команды
                    }

                    // BitConverter.ToString prints hyphen-separated hex, so the log starts with C3
                    // followed by the 24 setting bytes.
                    Console.WriteLine($"📤 Создана команда записи настроек: {BitConverter.ToString(command)}");

                    // Добавляем команду в очередь
                    _parkingManager.AddCommandToController(controllerId, command);
                    
                    // КРИТИЧНО: Обновляем ParkingManager и ParkingController с новыми настройками
                    if (requestData.Settings != null)
                    {
                        // Преобразуем Dictionary<string, int> в byte[64]
                        byte[] newSettings = new byte[64];
                        
                        // Заполняем настройки из запроса
                        for (int i = 0; i < settingsCount; i++)
                        {
                            // The stored array has 64 bytes, but only the first 24 come from the
                            // request. setting1 goes to index 0, one lower than in the command,
                            // which has the code byte first. Indices 24 to 63 stay 0.
                            string settingKey = $"setting{i + 1}";
                            if (requestData.Settings.TryGetValue(settingKey, out int value))
                            {
                                // The same & 0xFF masking is used as for the command, so the
                                // stored bytes equal the bytes sent.
                                newSettings[i] = (byte)(value & 0xFF);
                            }
                            else
                            {
                                newSettings[i] = 0;
                            }
                        }
                        
                        // The store is keyed by the ControllerId text as the client sent it, while
                        // the queue above uses the converted byte. This call happens only when
                        // Settings is present, so a request without Settings queues a zero-filled
                        // command but makes no UpdateControllerSettings call.
                        _parkingManager.UpdateControllerSettings(requestData.ControllerId, newSettings);
                    }

                    // CommandLength is always 25 here because settingsCount is fixed at 24.
                    var result = new
                    {
                        Success = true,
                        Message = $"Настройки контроллера {requestData.ControllerId} добавлены в очередь команд",
                        ControllerId = requestData.ControllerId,
                        CommandLength = command.Length,
                        Time = DateTime.Now.ToString("HH:mm:ss")
                    };

                    var json = JsonSerializer.Serialize(result);
                    SendResponse(response, "application/json", json);

                    Console.WriteLine($"✅ Команда записи настроек добавлена в очередь контроллера {requestData.ControllerId}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка сохранения настроек контроллера: {ex.Message}");

                var error = new
                {
                    Success = false,
                    Message = $"Ошибка сохранения настроек: {ex.Message}",
                    Time = DateTime.Now.ToString("HH:mm:ss")
                };
                var json = JsonSerializer.Serialize(error);
                SendResponse(response, "application/json", json);
            }
        }

        // Обработка сохранения настроек ДИП (C1)
        private async Task ServeSaveSettings(HttpListenerResponse response, HttpListenerRequest request)
        {
            // Errors from deserialization, Convert.ToByte on Adress1 and the id conversion all end
            // in the catch. The shadow is set before queuing, so if AddCommandToController throws,
            // the shadow is already updated but no command is queued.
            try
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var requestBody = await reader.ReadToEndAsync();
                    Console.WriteLine($"📨 Получен запрос сохранения настроек: {requestBody}");
                    
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    
                    // An empty body is not valid JSON, so it throws JsonException here instead of
                    // reaching the null check.
                    var requestData = JsonSerializer.Deserialize<SaveSettingsRequest>(requestBody, jsonOptions);
                    
                    // Only the literal body null gets here.
                    if (requestData == null)
                    {
                        throw new ArgumentException("Неверный формат запроса");
                    }
                    
                    Console.WriteLine($"⚙️ Сохранение настроек ДИП (C1): Controller={requestData.ControllerId}, Петля={requestData.Isloop}");
                    
                    // C1 PC→контроллер: ровно 16 байт после кода команды. Если есть c1Payload — **не**
                    // собираем заново и не смешиваем с Adress1/Sens/Porog (иначе затираются Петля 2 и полный снимок).
                    byte[] command = new byte[17];
                    command[0] = 0xC1; // C1 запрос
                    // The exact-count test means a list of 15 or 17 values is neither truncated
                    // nor padded; it falls through to the fallback builder, as does a missing
                    // list.
                    if (requestData.C1Payload != null && requestData.C1Payload.Count == 16)
                    {
                        for (int i = 0; i < 16; i++)
                        {
                            // Each value is clamped, not masked as in ServeSaveControllerSettings:
                            // 300 becomes 255 and -5 becomes 0.
                            command[1 + i] = (byte)Math.Clamp(requestData.C1Payload[i], 0, 255);
                        }

                        // The offset form prints only the 16 data bytes, leaving out the 0xC1
                        // code.
                        Console.WriteLine($"   C1 payload (16): {BitConverter.ToString(command, 1, 16)}");
                    }
                    else
                    {
                        // Every data byte not set below is sent as 0.
                        for (int i = 1; i < command.Length; i++)
                        {
                            command[i] = 0;
                        }

                        // Convert.ToByte throws when Adress1 does not fit a byte, e.g. 300. That
                        // ends in the error reply, with no shadow stored and nothing queued.
                        byte adress = Convert.ToByte(requestData.Adress1);
                        // Sens is forced into 1..2 and Porog into 2..100: a sens of 0 becomes 1
                        // and a porog of 150 becomes 100.
                        byte sens = (byte)Math.Clamp(requestData.Sens, 1, 2);
                        byte porog = (byte)Math.Clamp(requestData.Porog, 2, 100);
                        // Isloop must equal one of the two exact labels. The first fills bytes 1
                        // to 3 with address, sens and porog; the second fills only bytes 8 and 9,
                        // with no address there. Any other value, including null, fills neither
                        // block.
                        if (requestData.Isloop == "Петля 1")
                        {
                            command[1] = adress;
                            command[2] = sens;
                            command[3] = porog;
                        }
                        else if (requestData.Isloop == "Петля 2")
                        {
                            command[8] = sens;
                            command[9] = porog;
                        }

                        // Bytes 13 and 16 receive the address whatever Isloop holds. An
                        // unrecognized loop label therefore still sends a frame that is all zeros
                        // apart from these two bytes.
                        command[13] = adress;
                        command[16] = adress;
                        Console.WriteLine("⚠️ Запрос без c1Payload[16] — собран устаревший фрагмент; лучше обновите страницу.");
                    }

                    // The id is converted as in the other handlers before anything is stored, so
                    // a bad id leaves the shadow untouched.
                    byte targetController = ConvertControllerIdToByte(requestData.ControllerId);

                    // The shadow key is the byte's decimal text: a controller converted to 0xA0 is
                    // stored under "160", which need not match the ControllerId string the client
                    // sent. Only the 16 data bytes are passed, without the 0xC1 code.
                    _parkingManager.SetC1PayloadShadow(targetController.ToString(), command.AsSpan(1, 16));

                    // The full 17-byte frame, code byte included, is queued only after the shadow
                    // has been stored.
                    _parkingManager.AddCommandToController(targetController, command);

                    // The reply echoes neither the payload nor the controller; it reports success
                    // once the frame has been handed to the queue.
                    var result = new
                    {
                        Success = true,
                        Message = "Настройки ДИП отправлены (C1, 16 байт данных)",
                        Time = DateTime.Now.ToString("HH:mm:ss")
                    };
                    
                    var json = JsonSerializer.Serialize(result);
                    SendResponse(response, "application/json", json);
                    
                    Console.WriteLine($"✅ Команда C1 добавлена в очередь: контроллер={requestData.ControllerId}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Ошибка сохранения настроек: {ex.Message}");

                var error = new
                {
                    Success = false,
                    Message = $"Ошибка сохранения настроек: {ex.Message}",
                    Time = DateTime.Now.ToString("HH:mm:ss")
                };
                var json = JsonSerializer.Serialize(error);
                SendResponse(response, "application/json", json);
            }
        }
    }
}
