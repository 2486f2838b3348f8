/*
 * Stores the server's settings as one flat JSON object in tcp-port.json next to the application.
 * Each Load method reopens and parses the file, reads one key, checks or clamps it, and falls back
 * to a constant default when the file or key is missing, the value is unusable, or anything
 * throws. Each Save method rebuilds the whole object by calling the Load methods for every other
 * key, sets its own keys and overwrites the file. Values that fail checks are therefore written
 * back as defaults, and keys this class does not know are dropped. Nothing is cached, so every
 * call goes back to disk.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Navigator_Server_v._1._0
{
    public static class TcpPortStorage
    {
        /// <summary>
        /// The path is built from the application's base directory rather than the working
        /// directory, so the file is found in the same place however the process is launched.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "tcp-port.json");

        /// <summary>
        /// These defaults are returned when a value cannot be read. A Save also writes them back in
        /// place of any unreadable value it reloads.
        /// </summary>
        private const int DefaultPort = 22029;
        private const int DefaultHttpPort = 40003;
        private const string DefaultWashName = "Автомойка Инфопаркинг";
        private const string DefaultFullMonitoringCode = "0000";
        private const bool DefaultRelaysOnMonitor = true;
        private const bool DefaultInputsOnMonitor = true;
        private const int DefaultCounterResetHour = 0;
        private const int DefaultCounterResetMinute = 0;
        /// <summary>
        /// The Load method clamps this value to -720..720. SaveExtraSettings clamps to the same
        /// range, so what is saved reads back unchanged.
        /// </summary>
        private const int DefaultCounterResetTimezoneOffset = 0;
        /// <summary>
        /// The value is clamped to 3..1800 both when it is loaded and when it is saved.
        /// </summary>
        private const int DefaultMinRedSecondsToCountWash = 40;

        /// <summary>
        /// Unlike the other Load methods, this one can write to the file. If the file exists but
        /// httpPort is absent, non-integer or outside 1..65535, it saves the default through
        /// SaveHttpPort. For example, a file holding only {"port":22029} is rewritten with httpPort
        /// 40003 and every other key at its loaded or default value. A missing file is not created
        /// here.
        /// </summary>
        public static int LoadHttpPort()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return DefaultHttpPort;
                }

                var json = File.ReadAllText(ConfigPath);
                // Malformed JSON makes Parse throw, and a root that is not an object makes
                // TryGetProperty throw. Both reach the outer catch, which returns the default
                // without writing anything.
                var document = JsonDocument.Parse(json);
                // TryGetInt32 throws when the value is not a JSON number, so "httpPort":"8080"
                // takes the exception path and nothing is written back. A number that is out of
                // range or fractional, such as 70000 or 3.5, fails here and falls through to the
                // write-back.
                if (document.RootElement.TryGetProperty("httpPort", out var portElement) &&
                    portElement.TryGetInt32(out var port) &&
                    port >= 1 && port <= 65535)
                {
                    Console.WriteLine($"📋 Загружен сохранённый HTTP-порт: {port}");
                    return port;
                }

                // Зафиксировать дефолт в файле, чтобы при следующей загрузке / изменении пути
                // соответствие оставалось очевидным в tcp-port.json
                try
                {
                    // The write is wrapped on its own, so a failure to save still lets the method
                    // return the default port instead of reporting a read error.
                    SaveHttpPort(DefaultHttpPort);
                }
                catch
                {
                    /* нет прав на запись — не критично */
                }

                return DefaultHttpPort;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка чтения HTTP-порта из {ConfigPath}: {ex.Message}. Используем порт по умолчанию: {DefaultHttpPort}");
                return DefaultHttpPort;
            }
        }

        /// <summary>
        /// A port outside 1..65535 is ignored without a log line, and the file stays unchanged.
        /// </summary>
        public static void SaveHttpPort(int port)
        {
            if (port < 1 || port > 65535)
            {
                return;
            }

            try
            {
                // Every other key is reloaded from disk. Each call re-reads and re-parses the
                // file, so one save reads it eight times. LoadHttpPort is not called here, so its
                // own write-back cannot loop back into this method.
                var tcpPort = LoadPort();
                var washName = LoadWashName();
                var fullMonitoringCode = LoadFullMonitoringCode();
                var relaysOnMonitor = LoadRelaysOnMonitor();
                var inputsOnMonitor = LoadInputsOnMonitor();
                var (resetH, resetM) = LoadCounterResetTime();
                var resetOffset = LoadCounterResetTimezoneOffset();
                var minRedSec = LoadMinRedSecondsToCountWash();
                // The anonymous type's property names are serialized as they stand and become the
                // JSON keys that the Load methods search for. Renaming one of them here means that
                // value can no longer be read back and silently reverts to its default.
                var config = new
                {
                    port = tcpPort,
                    httpPort = port,
                    washName = washName,
                    fullMonitoringCode = fullMonitoringCode,
                    relaysOnMonitor = relaysOnMonitor,
                    inputsOnMonitor = inputsOnMonitor,
                    counterResetHour = resetH,
                    counterResetMinute = resetM,
                    counterResetTimezoneOffset = resetOffset,
                    minRedSecondsToCountWash = minRedSec
                };
                // The object is written as a single line of JSON.
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
                // The whole file is replaced on each save, so keys that are not listed in the
                // object above are lost.
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine($"💾 HTTP-порт {port} сохранён в {ConfigPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка сохранения HTTP-порта: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the TCP port with the same checks as the HTTP port. Unlike LoadHttpPort, it only
        /// logs a bad or missing value and never writes the default back to the file.
        /// </summary>
        public static int LoadPort()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    Console.WriteLine($"📋 Файл конфигурации TCP не найден, используем порт по умолчанию: {DefaultPort}");
                    return DefaultPort;
                }

                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("port", out var portElement) &&
                    portElement.TryGetInt32(out var port) &&
                    port >= 1 && port <= 65535)
                {
                    Console.WriteLine($"📋 Загружен сохранённый TCP-порт: {port}");
                    return port;
                }

                // This point is reached when the key is absent, the number is not an integer, or
                // the value is outside 1..65535.
                Console.WriteLine($"⚠️ Некорректные данные в {ConfigPath}, используем порт по умолчанию: {DefaultPort}");
                return DefaultPort;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка чтения TCP-порта из {ConfigPath}: {ex.Message}. Используем порт по умолчанию: {DefaultPort}");
                return DefaultPort;
            }
        }

        /// <summary>
        /// Like SaveHttpPort, this method silently ignores a port outside 1..65535.
        /// </summary>
        public static void SavePort(int port)
        {
            if (port < 1 || port > 65535)
            {
                return;
            }

            try
            {
                // If httpPort is missing or invalid, LoadHttpPort writes the file itself before
                // this method overwrites it again with the new TCP port.
                var httpPort = LoadHttpPort();
                var washName = LoadWashName();
                var fullMonitoringCode = LoadFullMonitoringCode();
                var relaysOnMonitor = LoadRelaysOnMonitor();
                var inputsOnMonitor = LoadInputsOnMonitor();
                var (resetH, resetM) = LoadCounterResetTime();
                var resetOffset = LoadCounterResetTimezoneOffset();
                var minRedSec = LoadMinRedSecondsToCountWash();
                var config = new
                {
                    port = port,
                    httpPort = httpPort,
                    washName = washName,
                    fullMonitoringCode = fullMonitoringCode,
                    relaysOnMonitor = relaysOnMonitor,
                    inputsOnMonitor = inputsOnMonitor,
                    counterResetHour = resetH,
                    counterResetMinute = resetM,
                    counterResetTimezoneOffset = resetOffset,
                    minRedSecondsToCountWash = minRedSec
                };
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine($"💾 TCP-порт {port} сохранён в {ConfigPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Ошибка сохранения TCP-порта: {ex.Message}");
            }
        }

        /// <summary>
        /// A JSON null or a blank or whitespace-only name gives the default. A non-string value
        /// makes GetString throw, which also gives the default. Non-blank names are returned
        /// untrimmed.
        /// </summary>
        public static string LoadWashName()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultWashName;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("washName", out var nameElement))
                {
                    var name = nameElement.GetString() ?? "";
                    return string.IsNullOrWhiteSpace(name) ? DefaultWashName : name;
                }
                return DefaultWashName;
            }
            catch
            {
                return DefaultWashName;
            }
        }

        /// <summary>
        /// The name is not checked. Null is stored as an empty string, and a blank stored name
        /// reads back as the default.
        /// </summary>
        public static void SaveWashName(string washName)
        {
            try
            {
                var port = LoadPort();
                var httpPort = LoadHttpPort();
                var fullMonitoringCode = LoadFullMonitoringCode();
                var relaysOnMonitor = LoadRelaysOnMonitor();
                var inputsOnMonitor = LoadInputsOnMonitor();
                var (resetH, resetM) = LoadCounterResetTime();
                var resetOffset = LoadCounterResetTimezoneOffset();
                var minRedSec = LoadMinRedSecondsToCountWash();
                var config = new
                {
                    port = port,
                    httpPort = httpPort,
                    washName = washName ?? "",
                    fullMonitoringCode = fullMonitoringCode,
                    relaysOnMonitor = relaysOnMonitor,
                    inputsOnMonitor = inputsOnMonitor,
                    counterResetHour = resetH,
                    counterResetMinute = resetM,
                    counterResetTimezoneOffset = resetOffset,
                    minRedSecondsToCountWash = minRedSec
                };
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine("💾 Название мойки сохранено в " + ConfigPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка сохранения названия мойки: " + ex.Message);
            }
        }

        /// <summary>
        /// The code is trimmed and accepted only if exactly four characters remain. Any characters
        /// count, not only digits. For example, " 12345 " trims to five characters and yields
        /// "0000", while "ab12" is accepted.
        /// </summary>
        public static string LoadFullMonitoringCode()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultFullMonitoringCode;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("fullMonitoringCode", out var codeElement))
                {
                    var code = (codeElement.GetString() ?? "").Trim();
                    return code.Length == 4 ? code : DefaultFullMonitoringCode;
                }
                return DefaultFullMonitoringCode;
            }
            catch
            {
                return DefaultFullMonitoringCode;
            }
        }

        /// <summary>
        /// The input is normalized the same way as on load, so an invalid code is not rejected.
        /// Instead it overwrites the stored code with the default. For example, "abc" saves "0000".
        /// </summary>
        public static void SaveFullMonitoringCode(string code)
        {
            var normalized = (code ?? "").Trim();
            if (normalized.Length != 4)
                normalized = DefaultFullMonitoringCode;
            try
            {
                var port = LoadPort();
                var httpPort = LoadHttpPort();
                var washName = LoadWashName();
                var relaysOnMonitor = LoadRelaysOnMonitor();
                var inputsOnMonitor = LoadInputsOnMonitor();
                var (resetH, resetM) = LoadCounterResetTime();
                var resetOffset = LoadCounterResetTimezoneOffset();
                var minRedSec = LoadMinRedSecondsToCountWash();
                var config = new
                {
                    port = port,
                    httpPort = httpPort,
                    washName = washName,
                    fullMonitoringCode = normalized,
                    relaysOnMonitor = relaysOnMonitor,
                    inputsOnMonitor = inputsOnMonitor,
                    counterResetHour = resetH,
                    counterResetMinute = resetM,
                    counterResetTimezoneOffset = resetOffset,
                    minRedSecondsToCountWash = minRedSec
                };
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine("💾 Код доступа к полному мониторингу сохранён в " + ConfigPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка сохранения кода доступа: " + ex.Message);
            }
        }

        /// <summary>
        /// Only JSON true or false is honored. A string "false" or a number 0 falls back to the
        /// default of true.
        /// </summary>
        public static bool LoadRelaysOnMonitor()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultRelaysOnMonitor;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("relaysOnMonitor", out var valueElement))
                {
                    if (valueElement.ValueKind == JsonValueKind.True)
                        return true;
                    if (valueElement.ValueKind == JsonValueKind.False)
                        return false;
                }
                return DefaultRelaysOnMonitor;
            }
            catch
            {
                return DefaultRelaysOnMonitor;
            }
        }

        /// <summary>
        /// Works the same way as LoadRelaysOnMonitor. Only SaveExtraSettings writes this key.
        /// </summary>
        public static bool LoadInputsOnMonitor()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultInputsOnMonitor;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("inputsOnMonitor", out var valueElement))
                {
                    if (valueElement.ValueKind == JsonValueKind.True)
                        return true;
                    if (valueElement.ValueKind == JsonValueKind.False)
                        return false;
                }
                return DefaultInputsOnMonitor;
            }
            catch
            {
                return DefaultInputsOnMonitor;
            }
        }

        /// <summary>
        /// Hour and minute are read independently. A missing key or a non-integer number keeps that
        /// part's default, while a non-number value throws and resets both. For example, hour 25
        /// and minute -5 yield (23, 0).
        /// </summary>
        public static (int hour, int minute) LoadCounterResetTime()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return (DefaultCounterResetHour, DefaultCounterResetMinute);
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                int hour = DefaultCounterResetHour, minute = DefaultCounterResetMinute;
                if (document.RootElement.TryGetProperty("counterResetHour", out var hourEl) && hourEl.TryGetInt32(out var hVal))
                    hour = Math.Clamp(hVal, 0, 23);
                if (document.RootElement.TryGetProperty("counterResetMinute", out var minEl) && minEl.TryGetInt32(out var mVal))
                    minute = Math.Clamp(mVal, 0, 59);
                return (hour, minute);
            }
            catch
            {
                return (DefaultCounterResetHour, DefaultCounterResetMinute);
            }
        }

        /// <summary>
        /// Out-of-range offsets are clamped rather than replaced by the default. For example, 900
        /// becomes 720 and -1000 becomes -720.
        /// </summary>
        public static int LoadCounterResetTimezoneOffset()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultCounterResetTimezoneOffset;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("counterResetTimezoneOffset", out var offEl) &&
                    offEl.TryGetInt32(out var off))
                    return Math.Clamp(off, -720, 720);
                return DefaultCounterResetTimezoneOffset;
            }
            catch
            {
                return DefaultCounterResetTimezoneOffset;
            }
        }

        /// <summary>
        /// For example, a stored 1 loads as 3 and 5000 loads as 1800. A missing or non-integer
        /// value gives 40.
        /// </summary>
        public static int LoadMinRedSecondsToCountWash()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return DefaultMinRedSecondsToCountWash;
                var json = File.ReadAllText(ConfigPath);
                var document = JsonDocument.Parse(json);
                if (document.RootElement.TryGetProperty("minRedSecondsToCountWash", out var valueElement) &&
                    valueElement.TryGetInt32(out var value))
                    return Math.Clamp(value, 3, 1800);
                return DefaultMinRedSecondsToCountWash;
            }
            catch
            {
                return DefaultMinRedSecondsToCountWash;
            }
        }

        /// <summary>
        /// Writes six values at once. The optional parameters default to the same values as the
        /// class constants, so a caller that passes only the first three arguments resets the
        /// timezone offset, minimum seconds and inputs flag to their defaults instead of keeping
        /// the stored ones.
        /// </summary>
        public static void SaveExtraSettings(bool relaysOnMonitor, int counterResetHour, int counterResetMinute,
            int counterResetTimezoneOffset = 0, int minRedSecondsToCountWash = 40, bool inputsOnMonitor = true)
        {
            try
            {
                var port = LoadPort();
                var httpPort = LoadHttpPort();
                var washName = LoadWashName();
                var fullMonitoringCode = LoadFullMonitoringCode();
                // Clamping uses the same ranges as the Load methods, so saved values read back
                // unchanged. For example, hour 30 and minute 75 are stored as 23 and 59.
                int hour = Math.Clamp(counterResetHour, 0, 23);
                int minute = Math.Clamp(counterResetMinute, 0, 59);
                int tzOff = Math.Clamp(counterResetTimezoneOffset, -720, 720);
                int minRedSec = Math.Clamp(minRedSecondsToCountWash, 3, 1800);
                var config = new
                {
                    port = port,
                    httpPort = httpPort,
                    washName = washName,
                    fullMonitoringCode = fullMonitoringCode,
                    relaysOnMonitor = relaysOnMonitor,
                    inputsOnMonitor = inputsOnMonitor,
                    counterResetHour = hour,
                    counterResetMinute = minute,
                    counterResetTimezoneOffset = tzOff,
                    minRedSecondsToCountWash = minRedSec
                };
                // The JSON is built and written the same way as in the other Save methods. Port,
                // HTTP port, wash name and monitoring code are carried over from the loads above.
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine("💾 Дополнительные настройки сохранены в " + ConfigPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка сохранения дополнительных настроек: " + ex.Message);
            }
        }
    }
}
