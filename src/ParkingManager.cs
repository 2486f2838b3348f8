/*
 * Holds the server's in-memory view of every controller: sensor spots, per-post traffic-light
 * statuses, gate-button inputs, settings, wash type, post counts and 16-byte C1 shadows keyed by
 * controller and DIP address. UpdateTrafficLights turns raw light bytes into status strings and
 * counts a washed car when a post goes from red to green after staying red long enough. That daily
 * count is kept in daily_washed.json. Outgoing commands wait in a per-controller queue, and the
 * caller reports each send or acknowledgement so the head is resent, dropped or removed. GetStatus
 * and GetLedBoardSnapshot build copies of this state under one lock for JSON, text and HTML
 * output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// Per-controller maps use ConcurrentDictionary so they can be written without a lock, while
    /// the spot list and the daily wash counter are guarded by _lock.
    /// </summary>
    public class ParkingManager
    {
        /// <summary>
        /// The spot list plus cached totals; it is only changed under _lock, and GetStatus hands
        /// out a fresh ParkingStatus, never this instance.
        /// </summary>
        private readonly ParkingStatus _status;
        /// <summary>
        /// Guards _status.Spots, _dailyWashedCars and _dailyWashedDate. C# lock is reentrant for
        /// the same thread, which lets GetLedBoardSnapshot call GetStatus while already holding it.
        /// </summary>
        private readonly object _lock = new object();

        // Очереди команд для каждого контроллера (ключ - byte адрес контроллера)
        private readonly ConcurrentDictionary<byte, ConcurrentQueue<byte[]>> _controllerCommandQueues;
        /// <summary>
        /// Sends of the current queue head per controller. It is reset to 0 on acknowledgement,
        /// when the head is dropped, on InitCommandToController and whenever GetNextCommand finds
        /// nothing queued.
        /// </summary>
        private readonly ConcurrentDictionary<byte, int> _commandRetryCount;
        /// <summary>
        /// Latest light array per controller id string exactly as passed to UpdateTrafficLights;
        /// readers try several spellings of the id through ControllerIdKeyCandidates.
        /// </summary>
        private readonly ConcurrentDictionary<string, TrafficLightStatus[]> _trafficLightStatuses;
        // Лимит посылок обычной команды без подтверждения
        private const int MaxRetriesWithoutAck = 8;
        /// <summary> После этого числа посылок команды C2 без успешного ответа команда отбрасывается и возвращается C9. </summary>
        private const int MaxRetriesGetConfWithoutComplete = 3;
        /// <summary> После этого числа посылок команды C8 без успешного ответа команда отбрасывается и возвращается C9. </summary>
        private const int MaxRetriesRebootWithoutComplete = 2;
        // Хранение настроек контроллеров
        private readonly ConcurrentDictionary<string, ControllerSettings> _controllerSettings;
        /// <summary>
        /// Wash type stored as the decimal text of the raw byte, such as "1" or "2", under the
        /// given id and also under its two-digit hex form when the id parses as a decimal byte.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _controllerWashTypes;
        /// <summary>
        /// Post count per controller id, already clamped to 20 on write and mirrored under the hex
        /// form of a decimal id.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _controllerPostsCount;

        // Время последнего запроса настроек (0xC2) по контроллеру
        private readonly ConcurrentDictionary<string, DateTime> _lastSettingsRequestTime = new ConcurrentDictionary<string, DateTime>();

        /// <summary> Верхняя граница по аппаратному протоколу (пост/датчик 1…20); в JSON больше постов не отдаётся. </summary>
        private const int MaxPostsHardware = 20;

        // Хранение предыдущего состояния светофоров для определения переходов
        private readonly ConcurrentDictionary<string, string[]> _previousLightStatuses = new ConcurrentDictionary<string, string[]>();
        
        // Время начала красного света для каждого поста
        private readonly ConcurrentDictionary<string, DateTime[]> _redLightStartTime = new ConcurrentDictionary<string, DateTime[]>();

        // Накопительный счёт мойщиков за день, сброс во время обнуления из настроек
        private int _dailyWashedCars;
        /// <summary>
        /// The counter day that _dailyWashedCars belongs to. It stays MinValue until the file
        /// restores today's count, so the first UpdateTrafficLights or GetStatus call otherwise
        /// resets the count to 0 and sets the day.
        /// </summary>
        private DateTime _dailyWashedDate = DateTime.MinValue;
        /// <summary>
        /// Kept beside the application binaries and holding a single DailyWashedRecord as JSON.
        /// </summary>
        private static readonly string DailyWashedFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "daily_washed.json");

        // Состояния кнопок на входах контроллера (data[34-35]): 16 входов = 2 байта
        private readonly ConcurrentDictionary<string, bool[]> _controllerInputs = new ConcurrentDictionary<string, bool[]>();

        /// <summary> Последние 16 байт проводной части C1 (data[7..22]) с контроллера. Ключ: (controller_id, pipe) — у одного контроллера адреса DIP x0, x10, x11 разные. </summary>
        private readonly ConcurrentDictionary<string, byte[]> _c1PayloadShadowByControllerDip =
            new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// Starts with no spots, lights or queues, so UpdateStatistics yields zero totals. The
        /// daily count is then restored only if the saved record is for the current counter day.
        /// </summary>
        public ParkingManager()
        {
            _controllerSettings = new ConcurrentDictionary<string, ControllerSettings>();
            _controllerWashTypes = new ConcurrentDictionary<string, string>();
            _controllerPostsCount = new ConcurrentDictionary<string, int>();
            // Старт с нуля: светофоры и посты заполняются только по данным контроллеров
            _trafficLightStatuses = new ConcurrentDictionary<string, TrafficLightStatus[]>();
            _controllerCommandQueues = new ConcurrentDictionary<byte, ConcurrentQueue<byte[]>>();
            _commandRetryCount = new ConcurrentDictionary<byte, int>();
            _status = new ParkingStatus { Spots = new List<ParkingSpot>() };
            UpdateStatistics();
            // Reading the file calls GetCounterDate, which needs the reset time and timezone
            // offset from TcpPortStorage.
            LoadDailyWashedFromFile();
        }

        /// <summary>
        /// Shape of daily_washed.json: the counter day and the number of washes counted for it.
        /// </summary>
        private sealed class DailyWashedRecord
        {
            public DateTime Date { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// A missing file leaves the counter at 0. A read or parse exception is only logged, so
        /// construction does not fail on a bad file.
        /// </summary>
        private void LoadDailyWashedFromFile()
        {
            try
            {
                if (!File.Exists(DailyWashedFilePath)) return;
                var json = File.ReadAllText(DailyWashedFilePath);
                var record = JsonSerializer.Deserialize<DailyWashedRecord>(json);
                // Deserialize gives null when the file holds the JSON literal null; that case is
                // ignored like a missing file.
                if (record == null) return;
                var today = GetCounterDate();
                // Only the date part is compared. A record from any other counter day is ignored,
                // leaving count 0 and date MinValue so the next rollover check starts a new day.
                if (record.Date.Date == today)
                {
                    _dailyWashedCars = record.Count;
                    _dailyWashedDate = today;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка загрузки daily_washed.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Overwrites the file with the current counter day and count. It is only called after
        /// UpdateTrafficLights counted a wash, so a rollover reset alone is not written; I/O errors
        /// are logged and swallowed.
        /// </summary>
        private void SaveDailyWashedToFile()
        {
            try
            {
                // The day is recomputed from the clock here rather than taken from
                // _dailyWashedDate.
                var dateToSave = GetCounterDate();
                var record = new DailyWashedRecord { Date = dateToSave, Count = _dailyWashedCars };
                var json = JsonSerializer.Serialize(record);
                File.WriteAllText(DailyWashedFilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка сохранения daily_washed.json: " + ex.Message);
            }
        }

        /// <summary> Календарная дата для счётчика: если текущее время по часовому поясу сброса раньше времени обнуления, считается вчерашний день. </summary>
        private static DateTime GetCounterDate()
        {
            // Worked example: offset 180 minutes and reset 06:00. At 02:30 UTC the local time is
            // 05:30, earlier than 06:00, so the previous date is returned; at 03:30 UTC it is
            // 06:30 and the current date is returned.
            var now = DateTime.UtcNow;
            // Minutes added to UTC to get the reset timezone; a negative value moves the clock
            // back.
            var offsetMinutes = TcpPortStorage.LoadCounterResetTimezoneOffset();
            var timeInTz = now.AddMinutes(offsetMinutes);
            (int resetHours, int resetMinutes) = TcpPortStorage.LoadCounterResetTime();
            var resetTime = new TimeSpan(resetHours, resetMinutes, 0);
            if (timeInTz.TimeOfDay < resetTime)
                return timeInTz.Date.AddDays(-1);
            return timeInTz.Date;
        }

        /// <summary>
        /// Обновление состояния светофоров для конкретного контроллера
        /// </summary>
        public void UpdateTrafficLights(string controllerId, byte[] trafficLightData)
        {
            
            // A null or empty id, or null data, is logged and ignored, leaving the stored lights,
            // timers and counter untouched.
            if (string.IsNullOrEmpty(controllerId) || trafficLightData == null)
            {
                Console.WriteLine("⚠️ Пустые данные для обновления светофоров контроллера " + controllerId);
                return;
            }

            // The array holds at least 8 and at most 20 lights. For example, 3 bytes give 8 lights
            // with lights 4–8 transparent, while 25 bytes give 20 and the last 5 bytes are
            // ignored.
            int maxLights = Math.Min(MaxPostsHardware, Math.Max(8, trafficLightData.Length));

            var newStatuses = new TrafficLightStatus[maxLights];
            string[] currentStatuses = new string[maxLights];

            // Обработка текущих данных
            for (int i = 0; i < maxLights; i++)
            {
                // Positions past the received bytes are padded as transparent, meaning no signal.
                string status = "transparent";

                if (i < trafficLightData.Length)
                {
                    byte statusByte = trafficLightData[i];
                    status = ConvertTrafficLightByteToStatus(statusByte);
                }
                currentStatuses[i] = status;
                // Создаем объект статуса
                newStatuses[i] = new TrafficLightStatus
                {
                    ControllerId = controllerId,
                    LightNumber = i + 1,
                    Status = status,
                    LastChanged = DateTime.Now
                };
            }

            // Обработка смены календарных суток (по времени сброса из настроек): обнуляем счётчик ровно в это время
            var today = GetCounterDate();
            // Rollover check under _lock: once the counter day moves past _dailyWashedDate the
            // count restarts at 0. The reset is not saved to the file until a later wash is
            // counted.
            lock (_lock)
            {
                if (_dailyWashedDate != today)
                {
                    _dailyWashedCars = 0;
                    _dailyWashedDate = today;
                }
            }

            // Статистика: мойщик = пост прошёл из red в green; не считаем закрытые (red_cross) и т.п.
            DateTime currentTime = DateTime.Now;
            // The identity updater makes this a fetch. On the first frame it stores and returns an
            // empty array, so no transitions or journal entries are produced for that frame.
            string[] prevStatusesOrEmpty = _previousLightStatuses.AddOrUpdate(
                controllerId,
                _ => new string[0],
                (_, existing) => existing);
            // Transitions are judged only for posts present in both frames; on the first frame
            // prevLen is 0.
            int prevLen = Math.Min(prevStatusesOrEmpty.Length, currentStatuses.Length);
            // Red-start times per post, one slot for each of up to 20 posts. An existing array
            // that is shorter is swapped for a new zeroed one.
            var redLightStart = _redLightStartTime.AddOrUpdate(
                controllerId,
                _ => new DateTime[Math.Max(prevLen, MaxPostsHardware)],
                (_, oldArr) => oldArr.Length >= Math.Max(prevLen, MaxPostsHardware) ? oldArr : new DateTime[Math.Max(prevLen, MaxPostsHardware)]);
            int arrLen = Math.Max(prevLen, MaxPostsHardware);
            if (redLightStart.Length < arrLen)
            {
                var newArr = new DateTime[arrLen];
                Array.Copy(redLightStart, newArr, Math.Min(redLightStart.Length, arrLen));
                redLightStart = _redLightStartTime[controllerId] = newArr;
            }
            // Limits which posts count toward the statistics and the journal. For wash type 1 this
            // can be lower than the post count because of Setting3.
            int maxPostsForStats = GetEffectivePostsCountForStats(controllerId);
            bool anyWashCounted = false;
            for (int i = 0; i < prevLen && i < maxPostsForStats; i++)
            {
                // Red to green counts a wash only if a red start was recorded and the red phase
                // lasted the configured minimum. With red at t and green at t+95 s, a 60 s minimum
                // counts it and a 120 s minimum does not; the start is cleared either way.
                if (prevStatusesOrEmpty[i] == "red" && currentStatuses[i] == "green")
                {
                    DateTime start = redLightStart[i];
                    double redSeconds = start != DateTime.MinValue ? (currentTime - start).TotalSeconds : 0;
                    // The minimum is read from storage on every red-to-green transition, so a
                    // changed setting applies to the next transition without a restart.
                    if (start != DateTime.MinValue && redSeconds >= TcpPortStorage.LoadMinRedSecondsToCountWash())
                    {
                        lock (_lock) _dailyWashedCars++;
                        anyWashCounted = true;
                        // The post is passed 1-based, with the measured red duration in seconds.
                        WashStatsDbContext.RecordWash(controllerId, i + 1, redSeconds);
                    }
                    redLightStart[i] = DateTime.MinValue;
                }
                else if (currentStatuses[i] == "red" && prevStatusesOrEmpty[i] != "red")
                {
                    redLightStart[i] = currentTime;
                }
                else if (currentStatuses[i] != "red")
                {
                    redLightStart[i] = DateTime.MinValue;
                }
            }
            // Written back because the array may have been swapped above; slots are mutated in
            // place otherwise.
            _redLightStartTime[controllerId] = redLightStart;

            // The file is rewritten at most once per frame, even if several posts finished in the
            // same frame.
            if (anyWashCounted)
                SaveDailyWashedToFile();

            // Journal entries need a previous frame, so the first frame after startup logs
            // nothing. Each post whose status text changed gets one entry, numbered 1-based and
            // limited to the statistics post count.
            if (prevStatusesOrEmpty.Length > 0)
            {
                int journalN = Math.Min(Math.Min(prevStatusesOrEmpty.Length, currentStatuses.Length), maxPostsForStats);
                for (int ji = 0; ji < journalN; ji++)
                {
                    if (prevStatusesOrEmpty[ji] != currentStatuses[ji])
                    {
                        EventJournal.Append(
                            "controller",
                            "controller_traffic_light",
                            $"Переключение светофора {ji + 1} — {TrafficLightJournalSummaryRu(prevStatusesOrEmpty[ji])} → {TrafficLightJournalSummaryRu(currentStatuses[ji])}",
                            ji + 1);
                    }
                }
            }

            // Stored last so the next call compares against this frame; the timer logic above must
            // read the old value first.
            _previousLightStatuses[controllerId] = currentStatuses;
            _trafficLightStatuses[controllerId] = newStatuses;
            
        }

        /// <summary>
        /// Yields lookup keys for one id: the trimmed text, then its decimal and hex forms if it
        /// parses as a decimal byte, then again if it parses as hex. "60" yields "60", "60", "3C",
        /// "96", "60". "160" yields "160", "160", "A0" and nothing more, because hex 160 exceeds a
        /// byte. Null or blank yields nothing, so callers fall back to defaults.
        /// </summary>
        private static IEnumerable<string> ControllerIdKeyCandidates(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            var t = raw.Trim();
            yield return t;
            if (byte.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec))
            {
                yield return dec.ToString(CultureInfo.InvariantCulture);
                yield return dec.ToString("X2");
            }
            if (byte.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hx))
            {
                yield return hx.ToString(CultureInfo.InvariantCulture);
                yield return hx.ToString("X2");
            }
        }

        /// <summary> Downstream bits 1-16: bit n => post/port n+1. </summary>
        public void UpdateControllerInputs(string controllerId, byte byte1to8, byte byte9to16)
        {
            // Inputs are stored under the id exactly as passed; GetControllerInputs tries other
            // spellings when reading.
            if (string.IsNullOrEmpty(controllerId)) return;
            var inputs = new bool[16];
            // Bit 0 of the first byte is input 1. For example, byte1to8 = 0x05 sets inputs 1 and
            // 3, and byte9to16 = 0x80 sets input 16.
            for (int bit = 0; bit < 8; bit++) inputs[bit] = ((byte1to8 >> bit) & 1) != 0;
            for (int bit = 0; bit < 8; bit++) inputs[8 + bit] = ((byte9to16 >> bit) & 1) != 0;
            // Журнал: кнопка нажата (false → true)
            if (_controllerInputs.TryGetValue(controllerId, out var prev) && prev != null && prev.Length == 16)
            {
                for (int bit = 0; bit < 16; bit++)
                {
                    if (!prev[bit] && inputs[bit])
                        EventJournal.Append("controller", "controller_gate_button", $"Нажатие кнопки открытия ворот, пост {bit + 1}", bit + 1);
                }
            }
            _controllerInputs[controllerId] = inputs;
        }

        /// <summary>
        /// Returns a clone so callers cannot alter the stored state; an unknown id gives 16 false
        /// values.
        /// </summary>
        public bool[] GetControllerInputs(string controllerId)
        {
            foreach (var key in ControllerIdKeyCandidates(controllerId))
            {
                if (_controllerInputs.TryGetValue(key, out var inputs))
                    return (bool[])inputs.Clone();
            }
            return new bool[16];
        }

        /// <summary>
        /// Never returns an empty array. Stored data is padded up to the configured post count,
        /// capped at 20; with nothing stored, cfgPosts transparent placeholders are built.
        /// </summary>
        public TrafficLightStatus[] GetTrafficLights(string controllerId)
        {
            // GetControllerPostsCount already returns 8 for unknown ids; this guard covers a
            // stored count of 0.
            int cfgPosts = GetControllerPostsCount(controllerId);
            if (cfgPosts <= 0)
                cfgPosts = 8;

            TrafficLightStatus[] stored = null;
            // The first candidate key that holds data wins. If none match, stored ends as null
            // because TryGetValue sets its out value to default on failure.
            foreach (var key in ControllerIdKeyCandidates(controllerId))
            {
                if (_trafficLightStatuses.TryGetValue(key, out stored))
                    break;
            }

            if (stored != null)
            {
                // Example: 8 stored lights and 12 configured posts give 12 entries, with lights
                // 9–12 transparent and dated MinValue; 10 stored with 6 posts still gives 10.
                var n = Math.Min(MaxPostsHardware, Math.Max(stored.Length, cfgPosts));
                var padded = new TrafficLightStatus[n];
                for (int i = 0; i < n; i++)
                {
                    padded[i] = i < stored.Length && stored[i] != null
                        ? stored[i]
                        : new TrafficLightStatus
                        {
                            ControllerId = controllerId,
                            LightNumber = i + 1,
                            Status = "transparent",
                            LastChanged = DateTime.MinValue
                        };
                }
                return padded;
            }

            return Enumerable.Range(1, cfgPosts).Select(i => new TrafficLightStatus
            {
                ControllerId = controllerId,
                LightNumber = i,
                Status = "transparent",
                LastChanged = DateTime.MinValue
            }).ToArray();
        }

        /// <summary>
        /// Makes sure a queue exists and zeroes the retry counter; commands already queued are
        /// kept.
        /// </summary>
        public void InitCommandToController(byte controllerId)
        {
            _controllerCommandQueues.GetOrAdd(controllerId, _ => new ConcurrentQueue<byte[]>());
            _commandRetryCount[controllerId] = 0;
        }

        /// <summary>
        /// Removes the whole queue but leaves the retry counter. A later AddCommandToController or
        /// InitCommandToController creates a fresh queue.
        /// </summary>
        public void DeleteCommandToController(byte controllerId)
        {
            _controllerCommandQueues.TryRemove(controllerId, out _);
        }

        /// <summary>
        /// A null command is logged and ignored. Any other array is appended behind the commands
        /// already waiting and is sent only after those are acknowledged or dropped.
        /// </summary>
        public void AddCommandToController(byte controllerId, byte[] command)
        {
            if (command == null)
            {
                Console.WriteLine("❌ Ошибка: нет команды, получено 0 байт");
                return;
            }
            var queue = _controllerCommandQueues.GetOrAdd(controllerId, _ => new ConcurrentQueue<byte[]>());
            queue.Enqueue(command);
            Console.WriteLine($"✅ Команда {BitConverter.ToString(command)} добавлена в очередь контроллера 0x{controllerId:X2}");
        }

        /// <summary>
        /// Возвращает следующую команду из очереди. После лимита посылок без подтверждения
        /// команда отбрасывается из очереди и возвращается C9.
        /// </summary>
        public byte[] GetNextCommand(byte controllerId)
        {
            // The head is peeked, not removed, so each call resends it until
            // MarkCommandAcknowledged dequeues it or the retry limit drops it.
            if (_controllerCommandQueues.TryGetValue(controllerId, out var queue) &&
                queue.TryPeek(out var command))
            {
                // The count only rises through IncrementCommandRetry, so the caller must call that
                // after each send for the limit to take effect.
                var retryCount = _commandRetryCount.GetOrAdd(controllerId, 0);
                // 0xC2 и 0xC8 имеют собственные лимиты посылок
                var maxTries = command != null && command.Length > 0 && command[0] == 0xC2
                    ? MaxRetriesGetConfWithoutComplete
                    : command != null && command.Length > 0 && command[0] == 0xC8
                        ? MaxRetriesRebootWithoutComplete
                        : MaxRetriesWithoutAck;
                // Example for 0xC2, limit 3: calls at counts 0, 1 and 2 return the command. After
                // the third increment the next call dequeues it, zeroes the counter and returns
                // 0xC9; 0xC8 allows 2 sends, any other command 8.
                if (retryCount >= maxTries)
                {
                    // Лимит исчерпан: команда удаляется, очередь разблокируется
                    queue.TryDequeue(out _);
                    _commandRetryCount[controllerId] = 0;
                    Console.WriteLine($"⚠️ Команда 0x{command[0]:X2} отброшена после {maxTries} попыток без успешного ответа, возврат к C9 (очередь разблокирована)");
                    // 0xC9 is the same reply given when nothing is queued, so the caller handles a
                    // dropped command like an empty queue.
                    return new byte[] { 0xC9 };
                }

                Console.WriteLine($"📨 Команда {BitConverter.ToString(command)} для отправки (попытка {retryCount + 1}/{maxTries}, остаётся в очереди до подтверждения)");
                return command;
            }
            // With an empty or missing queue the counter is zeroed, so the next queued command
            // starts at attempt 1.
            _commandRetryCount[controllerId] = 0;
            return new byte[] { 0xC9 };
        }

        /// <summary>
        /// Вызывается при получении подтверждения от контроллера
        /// - команда удаляется из очереди
        /// </summary>
        public void MarkCommandAcknowledged(byte controllerId)
        {
            // The head is dequeued without checking its content, so an acknowledgement applies to
            // whatever command GetNextCommand last returned. With nothing queued it only resets
            // the counter.
            _commandRetryCount[controllerId] = 0;
            
            if (_controllerCommandQueues.TryGetValue(controllerId, out var queue))
            {
                if (queue.TryDequeue(out var confirmedCommand))
                {
                    Console.WriteLine($"✅ Команда {BitConverter.ToString(confirmedCommand)} подтверждена контроллером, удалена из очереди");
                }
            }
        }

        /// <summary> Увеличивает счётчик попыток отправки текущей команды. </summary>
        public void IncrementCommandRetry(byte controllerId)
        {
            // A controller with no entry starts at 1.
            _commandRetryCount.AddOrUpdate(controllerId, 1, (_, count) => count + 1);
        }

        /// <summary>
        /// Получить количество команд в очереди контроллера
        /// </summary>
        public int GetCommandQueueCount(byte controllerId)
        {
            // The count includes the head that was sent but not yet acknowledged.
            if (_controllerCommandQueues.TryGetValue(controllerId, out var queue))
            {
                return queue.Count;
            }
            return 0;
        }
        
        /// <summary> Очистить очередь команд — вызывать при потере контроллером соединения. </summary>
        public void ClearCommandQueue(byte controllerId)
        {
            // Drains the queue in place, keeping the queue object for later AddCommandToController
            // calls. The retry counter is not reset here; the next GetNextCommand on the empty
            // queue zeroes it.
            if (_controllerCommandQueues.TryGetValue(controllerId, out var queue))
            {
                while (queue.TryDequeue(out _)) { }
                Console.WriteLine($"🧹 Очередь команд контроллера 0x{controllerId:X2} очищена");
            }
        }

        /// <summary>
        /// Обновляет или добавляет спот по сообщению контроллера; данные светофоров обрабатываются
        /// отдельно в UpdateTrafficLights.
        /// </summary>
        public void UpdateParkingSpot(ControllerMessage message)
        {
            // The lookup, update or insert, and the statistics refresh all run under one lock, so
            // totals always match the list.
            lock (_lock)
            {
                // A spot is identified by exact controller id string plus spot number, so "160"
                // and "A0" are treated as different controllers here.
                var existingSpot = _status.Spots.FirstOrDefault(
                    s => s.ControllerId == message.ControllerId
                         && s.SpotNumber == message.SpotNumber);

                if (existingSpot != null)
                {
                    bool hasChanges = false;
                    // Captured before any field is overwritten, because only occupancy changes are
                    // written to the journal.
                    bool occupancyChanged = existingSpot.IsOccupied != message.IsOccupied;

                    if (existingSpot.IsOccupied != message.IsOccupied)
                    {
                        existingSpot.IsOccupied = message.IsOccupied;
                        hasChanges = true;
                    }
                    if (existingSpot.Zero != message.SpotZero) { existingSpot.Zero = message.SpotZero; hasChanges = true; }
                    if (existingSpot.Zamer != message.SpotZamer) { existingSpot.Zamer = message.SpotZamer; hasChanges = true; }
                    if (existingSpot.Sens != message.SpotSens) { existingSpot.Sens = message.SpotSens; hasChanges = true; }
                    if (existingSpot.Porog != message.SpotPorog) { existingSpot.Porog = message.SpotPorog; hasChanges = true; }
                    // These fields are overwritten on every message and do not count as changes,
                    // so they never trigger the log line. Adress1, Adress and Isloop are set only
                    // when the spot is first created.
                    existingSpot.DipPeerAdress = message.DipPeerAdress;
                    existingSpot.LoopStateByte = message.LoopStateByte;
                    existingSpot.LoopAuxBytes = message.LoopAuxBytes != null
                        ? new List<int>(message.LoopAuxBytes) : new List<int>();
                    existingSpot.LastUpdate = message.Timestamp;

                    // Changes to zero, measurement, sensitivity or threshold are logged to the
                    // console; only an occupancy change also adds a journal entry.
                    if (hasChanges)
                    {
                        Console.WriteLine($"📍 Обновлен спот {message.ControllerId}:{message.SpotNumber} " +
                                        $"занят={message.IsOccupied}, замер={message.SpotZamer}, ноль={message.SpotZero}");
                        if (occupancyChanged)
                        {
                            int? postN = JournalPostNumberFromMessage(message);
                            EventJournal.Append(
                                "controller",
                                "controller_sensor_occupancy",
                                BuildSensorOccupancySummary(message),
                                postN);
                        }
                    }
                }
                else
                {
                    // Id is the current list count plus one, so ids restart from 1 after
                    // ClearDiscoveredSpots. ConTypeWash is the stored wash type parsed as a
                    // number, or -1 if not yet known; UpdateControllerWashType patches it later.
                    var newSpot = new ParkingSpot
                    {
                        Id = _status.Spots.Count + 1,
                        ControllerId = message.ControllerId,
                        SpotNumber = message.SpotNumber,
                        IsOccupied = message.IsOccupied,
                        LastUpdate = message.Timestamp,
                        Zero = message.SpotZero,
                        Zamer = message.SpotZamer,
                        Sens = message.SpotSens,
                        Porog = message.SpotPorog,
                        Adress1 = message.Adress1,
                        Adress = message.Adress,
                        Isloop = message.Isloop,
                        DipPeerAdress = message.DipPeerAdress,
                        LoopStateByte = message.LoopStateByte,
                        LoopAuxBytes = message.LoopAuxBytes != null ? new List<int>(message.LoopAuxBytes) : new List<int>(),
                        ConTypeWash = _controllerWashTypes.TryGetValue(message.ControllerId, out var washTypeText) && int.TryParse(washTypeText, out var washTypeValue) ? washTypeValue : -1
                    };

                    _status.Spots.Add(newSpot);
                    Console.WriteLine($"➕ Добавлен спот: {newSpot.ControllerId}:{newSpot.SpotNumber}");
                }

                // Light bytes carried in this message are never applied; a warning is printed only
                // if some byte is non-zero.
                if (message.TrafficLightStatuses != null && message.TrafficLightStatuses.Length > 0)
                {
                    bool hasNonZero = false;
                    foreach (byte b in message.TrafficLightStatuses)
                    {
                        if (b != 0)
                        {
                            hasNonZero = true;
                            break;
                        }
                    }
                    if (hasNonZero)
                        Console.WriteLine("⚠️ Обнаружены данные светофоров в UpdateParkingSpot - используйте отдельный метод UpdateTrafficLights!");
                }

                UpdateStatistics();
            }
        }

        /// <summary>
        /// Any byte above 3 is shown the same as 0, as no signal.
        /// </summary>
        private string ConvertTrafficLightByteToStatus(byte statusByte)
        {
            return statusByte switch
            {
                0 => "transparent",
                1 => "red",
                2 => "green",
                3 => "red_cross",
                _ => "transparent",
            };
        }

        /// <summary>
        /// Status text for journal entries; an unknown status string is passed through unchanged.
        /// </summary>
        private static string TrafficLightJournalSummaryRu(string status)
        {
            return status switch
            {
                "green" => "зелёный",
                "red" => "красный",
                "red_cross" => "крест",
                "transparent" => "нет сигнала",
                _ => status,
            };
        }

        /// <summary>
        /// Prefers Adress1 when it is at least 1, otherwise Adress raised to at least 1; Adress1 0
        /// with Adress 0 gives 1.
        /// </summary>
        private static int RawSensorAddress(ControllerMessage message)
        {
            if (message.Adress1 >= 1) return message.Adress1;
            return Math.Max(1, message.Adress);
        }

        /// <summary>
        /// Номер поста в журнале из текущего кадра: для раздельных постов петля «Петля 1» и адрес 9–16 — пост 1–8 (рельсы соответствуют постам).
        /// Ангар — адреса 1–20 как есть.
        /// </summary>
        private int JournalDisplayPostForSensor(ControllerMessage message)
        {
            int raw = RawSensorAddress(message);
            bool isLoop1 = string.Equals(message.Isloop ?? "", "Петля 1", StringComparison.Ordinal);
            string wash = GetControllerWashTypeRaw(message.ControllerId);
            // Example: wash type 2 on the first loop, address 12 becomes post 4. Address 17 on the
            // same loop, or any address on another loop or type, is kept as is.
            if (isLoop1 && wash == "2" && raw >= 9 && raw <= 16)
                return raw - 8;
            return raw;
        }

        /// <summary>
        /// For wash type 1 the two addresses right after the last post are the entry and exit
        /// sensors; with 6 posts, address 7 is entry and 8 is exit. Otherwise the text depends on
        /// the loop name, and an unnamed loop shows empty parentheses.
        /// </summary>
        private string BuildSensorOccupancySummary(ControllerMessage message)
        {
            int post = JournalDisplayPostForSensor(message);
            string loop = message.Isloop ?? "";
            bool occupied = message.IsOccupied;
            int maxP = GetControllerPostsCount(message.ControllerId);
            // A stored count of 0 would make addresses 1 and 2 look like the entry and exit
            // sensors, so 8 is used instead.
            if (maxP <= 0) maxP = 8;

            if (GetControllerWashTypeRaw(message.ControllerId) == "1")
            {
                if (post == maxP + 1)
                {
                    return occupied ? "Наезд на датчик въезда" : "Освобождение датчика въезда";
                }
                if (post == maxP + 2)
                {
                    return occupied ? "Наезд на датчик выезда" : "Освобождение датчика выезда";
                }
            }

            if (string.Equals(loop, "Петля 1", StringComparison.Ordinal))
            {
                return occupied
                    ? $"Наезд на датчик перед воротами, пост {post}"
                    : $"Освобождение датчика перед воротами, пост {post}";
            }
            if (string.Equals(loop, "Петля 2", StringComparison.Ordinal))
            {
                return occupied
                    ? $"Наезд на датчик в посту {post}"
                    : $"Освобождение датчика в посту {post}";
            }
            return occupied
                ? $"Наезд на датчик ({loop}), пост {post}"
                : $"Освобождение датчика ({loop}), пост {post}";
        }

        /// <summary>
        /// Posts outside 1–20 give null, so the journal entry is written without a post number.
        /// </summary>
        private int? JournalPostNumberFromMessage(ControllerMessage message)
        {
            int post = JournalDisplayPostForSensor(message);
            if (post < 1 || post > MaxPostsHardware) return null;
            return post;
        }

        /// <summary>
        /// Recomputes the cached totals from the list. Callers hold _lock, except the constructor,
        /// which runs before the object is shared.
        /// </summary>
        private void UpdateStatistics()
        {
            _status.TotalSpots = _status.Spots.Count;
            _status.OccupiedSpots = _status.Spots.Count(s => s.IsOccupied);
        }

        /// <summary>
        /// Only spots are dropped; lights, inputs, settings, command queues, C1 shadows and the
        /// daily counter are kept, and spots reappear as controller messages arrive.
        /// </summary>
        public void ClearDiscoveredSpots()
        {
            lock (_lock)
            {
                int removed = _status.Spots.Count;
                _status.Spots.Clear();
                UpdateStatistics();
                Console.WriteLine($"🧹 Кэш карты датчиков очищен ({removed} записей). Список восстановится по данным контроллеров.");
            }
        }

        /// <summary> Ключ сохранения shadow C1: идентификатор контроллера без пробелов по краям. </summary>
        private static string NormalizeControllerIdKey(string controllerId)
        {
            // Null or blank ids become an empty string, which C1ShadowKey then replaces with "0".
            if (string.IsNullOrWhiteSpace(controllerId)) return "";
            return controllerId.Trim();
        }

        /// <summary>
        /// The key is the trimmed id, a colon and the DIP in decimal: id " 160 " with DIP 16 gives
        /// "160:16". Decimal and hex spellings of one id therefore produce separate shadows.
        /// </summary>
        private static string C1ShadowKey(string controllerId, byte dipAddress)
        {
            var cid = NormalizeControllerIdKey(controllerId);
            if (cid.Length == 0) cid = "0";
            return $"{cid}:{dipAddress}";
        }

        /// <summary>
        /// Builds a new array on every call, so a caller may change the result without touching any
        /// stored shadow.
        /// </summary>
        private static byte[] DefaultC1Payload16()
        {
            var p = new byte[16];
            p[0] = 0;
            p[1] = 2;
            p[2] = 30;
            p[6] = 1;
            p[7] = 2;
            p[8] = 30;
            p[13] = 1;
            p[14] = 0;
            return p;
        }

        /// <summary>
        /// DIP 0 returns a default that is not stored. Any other DIP returns the stored array
        /// itself, creating it on first use, so writes to the result change the shadow.
        /// </summary>
        public byte[] GetOrCreateC1PayloadShadow(string controllerId, byte dipAddress)
        {
            if (dipAddress == 0) return DefaultC1Payload16();
            var k = C1ShadowKey(controllerId, dipAddress);
            return _c1PayloadShadowByControllerDip.GetOrAdd(k, _ => DefaultC1Payload16());
        }

        /// <summary> Сохраняет 16-байтный slice C1 в shadow; ключ — DIP из payload16[0] или payload16[15]. </summary>
        public void SetC1PayloadShadow(string controllerId, ReadOnlySpan<byte> payload16)
        {
            // Payloads shorter than 16 bytes are ignored; only the first 16 bytes are copied, so
            // later changes to the source span do not affect the stored copy.
            if (payload16.Length < 16) return;
            var copy = new byte[16];
            payload16.Slice(0, 16).CopyTo(copy);
            // The DIP comes from byte 0, or from byte 15 when byte 0 is zero; if both are zero the
            // payload is discarded.
            var key = copy[0] != 0 ? copy[0] : copy[15];
            if (key == 0) return;
            var k = C1ShadowKey(controllerId, key);
            _c1PayloadShadowByControllerDip[k] = copy;
        }

        /// <summary>
        /// Точечный UDP 25 байт (0x02): байты 0–11 записи переносятся в C1-shadow;
        /// C1[6], C1[13] и C1[14] остаются из прежнего снимка.
        /// C1[12]=peer (соседний DIP), C1[15]=DIP из пакета (data[0]).
        /// </summary>
        public void MergeC1PayloadShadowFrom25ByteDip(string controllerId, ReadOnlySpan<byte> rec)
        {
            // Records shorter than 25 bytes, or with DIP 0 in byte 0, are ignored. Bytes 12–24 of
            // the record are not read.
            if (rec.Length < 25) return;
            byte key = rec[0];
            if (key == 0) return;
            var k = C1ShadowKey(controllerId, key);
            var s = new byte[16];
            // Works on a copy of the previous snapshot, or of the defaults, and replaces the entry
            // at the end, so readers never see a half-updated array.
            if (_c1PayloadShadowByControllerDip.TryGetValue(k, out var prev) && prev != null && prev.Length == 16)
                Array.Copy(prev, s, 16);
            else
                Array.Copy(DefaultC1Payload16(), s, 16);
            s[0] = rec[0];
            // Record bytes 2–6 move down by one into shadow bytes 1–5, because record byte 1 is
            // the peer DIP and goes into shadow byte 12.
            s[1] = rec[2];
            s[2] = rec[3];
            s[3] = rec[4];
            s[4] = rec[5];
            s[5] = rec[6];
            s[7] = rec[7];   // proximity distance → data[7]
            s[8] = rec[8];   // proximity up/down → data[8]
            s[9] = rec[9];   // proximity gate/anim → data[9]
            s[10] = rec[10]; // proximity animation → data[10]
            s[11] = rec[11]; // channel level → data[11]
            s[12] = rec[1];  // peer/pair DIP → data[12]
            s[15] = rec[0];
            _c1PayloadShadowByControllerDip[k] = s;
        }

        /// <summary>
        /// Every collection in the result is a new list or dictionary copied under _lock, so
        /// callers can enumerate it while controllers keep updating.
        /// </summary>
        public ParkingStatus GetStatus()
        {
            lock (_lock)
            {
                // Максимум постов по всем контроллерам
                int maxPosts = _controllerPostsCount.Values.DefaultIfEmpty(0).Max();
                int redLightsCount = 0;
                int redCrossLightsCount = 0;
                foreach (var kv in _trafficLightStatuses)
                {
                    var controllerId = kv.Key;
                    var trafficLights = kv.Value;
                    if (trafficLights != null)
                    {
                        int nPosts = GetControllerPostsCount(controllerId);
                        // GetControllerPostsCount returns 8 for unknown ids, so 20 is used here
                        // only when a count of 0 was stored.
                        if (nPosts <= 0) nPosts = 20;
                        // Only lights within the post count are counted; 12 stored lights with 8
                        // posts counts lights 1–8.
                        int maxLights = Math.Min(nPosts, trafficLights.Length);
                        for (int i = 0; i < maxLights; i++)
                        {
                            var tl = trafficLights[i];
                            if (tl?.Status == "red") redLightsCount++;
                            else if (tl?.Status == "red_cross") redCrossLightsCount++;
                        }
                    }
                }

                // Same rollover as in UpdateTrafficLights, so after the reset time the count reads
                // 0 even if no light frame has arrived yet.
                var today = GetCounterDate();
                if (_dailyWashedDate != today)
                {
                    _dailyWashedCars = 0;
                    _dailyWashedDate = today;
                }

                // Ids are gathered from spots, then light keys, then wash-type and post-count
                // keys, each added once. Light keys are added without the alias check.
                var controllerIds = _status.Spots.Select(s => s.ControllerId).Distinct().ToList();
                // Контроллер без спотов всё равно попадает в ControllerIds по светофорам, типу мойки и числу постов
                foreach (var cid in _trafficLightStatuses.Keys.ToList())
                {
                    if (!controllerIds.Contains(cid))
                        controllerIds.Add(cid);
                }
                // Тип мойки и число постов DEC-контроллера дублируются под HEX-ключом ("160" → "A0") — это не отдельный контроллер
                bool IsHexAlias(string cid, IEnumerable<string> keys) => keys.Any(k => k != cid && byte.TryParse(k, out var b) && b.ToString("X2") == cid);
                foreach (var cid in _controllerWashTypes.Keys)
                {
                    if (!controllerIds.Contains(cid) && !IsHexAlias(cid, _controllerWashTypes.Keys))
                        controllerIds.Add(cid);
                }
                foreach (var cid in _controllerPostsCount.Keys)
                {
                    if (!controllerIds.Contains(cid) && !IsHexAlias(cid, _controllerPostsCount.Keys))
                        controllerIds.Add(cid);
                }

                // Ordinal order puts "160" before "60" before "A0", as character codes are
                // compared and not numeric values.
                controllerIds.Sort(StringComparer.Ordinal);

                // Keyed by the full shadow key "id:dip", not the bare controller id. Bytes become
                // ints so System.Text.Json writes a number array instead of a base64 string.
                var c1ByController = new Dictionary<string, List<int>>();
                foreach (var kv in _c1PayloadShadowByControllerDip)
                {
                    var b = kv.Value;
                    if (b != null && b.Length == 16)
                        c1ByController[kv.Key] = kv.Value.Select(b => (int)b).ToList();
                }

                // Totals are recomputed from the list here rather than read from the cached
                // _status fields.
                return new ParkingStatus
                {
                    TotalSpots = _status.Spots.Count,
                    OccupiedSpots = _status.Spots.Count(s => s.IsOccupied),
                    Spots = _status.Spots.ToList(),
                    ControllerIds = controllerIds,
                    ControllerWashTypes = new Dictionary<string, string>(_controllerWashTypes),
                    TotalPosts = maxPosts,
                    ControllerPostsCount = new Dictionary<string, int>(_controllerPostsCount),
                    RedLightsCount = redLightsCount,
                    RedCrossLightsCount = redCrossLightsCount,
                    DailyWashedCars = _dailyWashedCars,
                    C1PayloadByController = c1ByController
                };
            }
        }

        /// <summary>
        /// Serializes a fresh GetStatus snapshot with camelCase property names and indented output.
        /// </summary>
        public string GetStatusJson()
        {
            var status = GetStatus();
            return JsonSerializer.Serialize(status, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        /// <summary>
        /// Снимок для внешнего ПО: тот же статус, что GetStatus(), плюс готовые строки по постам.
        /// </summary>
        public LedBoardSnapshot GetLedBoardSnapshot(string? controllerId = null)
        {
            // GetStatus takes _lock again on the same thread, which the reentrant lock allows; the
            // whole snapshot is then built from one consistent state.
            lock (_lock)
            {
                var status = GetStatus();
                // When no controller is known at all, "160" is used as the only id.
                var ids = status.ControllerIds?.Count > 0
                    ? new List<string>(status.ControllerIds)
                    : new List<string> { "160" };

                var reqId = (controllerId ?? "").Trim();
                if (string.IsNullOrEmpty(reqId))
                    reqId = ids.FirstOrDefault() ?? "160";

                // An unknown requested id is added so the snapshot's id list always contains the
                // one it describes.
                if (!ids.Contains(reqId))
                    ids.Add(reqId);

                // The fallback reads the same map under the same key, so in practice it ends at 8.
                // The result is clamped to 1–20.
                int posts = GetControllerPostsCount(reqId);
                if (posts <= 0)
                    posts = status.ControllerPostsCount.TryGetValue(reqId, out var pc) && pc > 0 ? pc : 8;
                posts = Math.Clamp(posts, 1, MaxPostsHardware);

                string? washRaw = _controllerWashTypes.TryGetValue(reqId, out var wt) ? wt : null;
                // GetTrafficLights pads to the post count, and the index guard below covers any
                // remaining shortfall.
                var lights = GetTrafficLights(reqId);

                var postList = new List<LedBoardPostDto>();
                int freeN = 0, busyN = 0, closedN = 0;

                for (int i = 0; i < posts; i++)
                {
                    var tl = i < lights.Length ? lights[i] : null;
                    var raw = tl?.Status ?? "transparent";
                    var statusText = TrafficLightStatusToLedText(raw);
                    // Transparent and unknown statuses fall into none of the three totals, so
                    // free, busy and closed together can be fewer than posts.
                    if (raw == "green") freeN++;
                    else if (raw == "red") busyN++;
                    else if (raw == "red_cross") closedN++;

                    int postNum = i + 1;
                    postList.Add(new LedBoardPostDto
                    {
                        PostNumber = postNum,
                        Key = $"Post{postNum}",
                        Label = FormatLedPostLabel(reqId, postNum, washRaw, posts),
                        RawStatus = raw,
                        StatusText = statusText
                    });
                }

                var wash = TcpPortStorage.LoadWashName();
                var summary = $"Свободно: {freeN}/{posts}";
                // Poll keys mirror FormatLedBoardPoll: Post1…PostN, then FreeCount, Summary and
                // WashName only when a name is set.
                var poll = new Dictionary<string, string>();
                foreach (var p in postList)
                    poll[p.Key] = p.StatusText;
                poll["FreeCount"] = freeN.ToString();
                poll["Summary"] = summary;
                if (!string.IsNullOrWhiteSpace(wash))
                    poll["WashName"] = wash;

                return new LedBoardSnapshot
                {
                    ControllerId = reqId,
                    WashName = wash,
                    TotalPosts = posts,
                    FreeCount = freeN,
                    BusyCount = busyN,
                    ClosedCount = closedN,
                    Summary = summary,
                    Timestamp = DateTime.Now,
                    ControllerIds = ids,
                    Posts = postList,
                    PollKeys = poll
                };
            }
        }

        /// <summary>Пары (КлючПоля),Текст — для Samovar StarSMS и аналогов (как строка TIMER для рекламы).</summary>
        public string FormatLedBoardPoll(LedBoardSnapshot snapshot)
        {
            // Writes one "(Key),text" line per post, then the free count, the summary and the wash
            // name if present; AppendLine uses the environment's newline.
            var sb = new StringBuilder();
            foreach (var p in snapshot.Posts)
                sb.AppendLine($"({p.Key}),{p.StatusText}");
            sb.AppendLine($"(FreeCount),{snapshot.FreeCount}");
            sb.AppendLine($"(Summary),{snapshot.Summary}");
            if (!string.IsNullOrWhiteSpace(snapshot.WashName))
                sb.AppendLine($"(WashName),{snapshot.WashName}");
            return sb.ToString();
        }

        /// <summary>Текст для текстовой зоны табло или вывода на мини-табло в браузере (Ctrl+V).</summary>
        public string FormatLedBoardDisplayText(LedBoardSnapshot snapshot)
        {
            // Layout: optional wash name, a rule, one "label: status" line per post, another rule
            // and the summary.
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(snapshot.WashName))
                sb.AppendLine(snapshot.WashName);
            sb.AppendLine("────────────────");
            foreach (var p in snapshot.Posts)
                sb.AppendLine($"{p.Label}: {p.StatusText}");
            sb.AppendLine("────────────────");
            sb.AppendLine(snapshot.Summary);
            return sb.ToString();
        }

        /// <summary>HTML-страница для мини-табло: чёрный фон, цветные статусы, крупный шрифт.</summary>
        public string FormatLedBoardDisplayHtml(LedBoardSnapshot snapshot)
        {
            // Maps raw status to the CSS classes defined in the style block; anything but the
            // three known statuses is grey.
            string CssClass(string raw) => raw switch
            {
                "green" => "free",
                "red" => "busy",
                "red_cross" => "closed",
                _ => "unk"
            };
            var sb = new StringBuilder();
            foreach (var p in snapshot.Posts)
            {
                var cls = CssClass(p.RawStatus);
                // Label and status text are HTML-encoded before insertion; the surrounding markup
                // is literal.
                sb.AppendLine(
                    $"<div class=\"row\"><span class=\"lbl\">{WebUtility.HtmlEncode(p.Label)}</span>" +
                    $"<span class=\"st {cls}\">{WebUtility.HtmlEncode(p.StatusText)}</span></div>");
            }

            // Without a wash name, a fixed heading is used as the title.
            string wash = WebUtility.HtmlEncode(snapshot.WashName ?? "ПАРКОВКА");
            // In the verbatim interpolated string below, doubled braces are literal CSS braces and
            // doubled quotes are literal quotes; only {wash}, {sb} and {summary} are substituted.
            string summary = WebUtility.HtmlEncode(snapshot.Summary);
            // Стиль: зелёный неон, чёрный фон, жёлто-оранжевый заголовок
            return $@"<!DOCTYPE html>
<html lang=""ru""><head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<style>
* {{ box-sizing: border-box; }}
body {{ margin:0; padding:6px 8px; background:#000; color:#eee;
  font-family: Arial, Helvetica, sans-serif; font-size:16px; line-height:1.25; }}
.title {{ color:#ffcc00; font-weight:700; text-align:center; font-size:17px; margin-bottom:6px; }}
.row {{ display:flex; justify-content:space-between; gap:6px; margin:3px 0; }}
.lbl {{ flex:1; white-space:nowrap; }}
.st {{ font-weight:700; text-align:right; }}
.free {{ color:#00ff66; }}
.busy {{ color:#ff4444; }}
.closed {{ color:#ffaa00; }}
.unk {{ color:#aaaaaa; }}
.summary {{ margin-top:6px; padding-top:6px; border-top:1px solid #444;
  text-align:center; color:#00ff66; font-weight:700; font-size:15px; }}
</style>
</head>
<body>
<div class=""title"">{wash}</div>
{sb}
<div class=""summary"">{summary}</div>
</body></html>";
        }

        /// <summary>
        /// Transparent shows as no signal, and any other unknown string gets a separate unknown
        /// label.
        /// </summary>
        private static string TrafficLightStatusToLedText(string status) => status switch
        {
            "green" => "СВОБОДЕН",
            "red" => "ЗАНЯТ",
            "red_cross" => "ЗАКРЫТ",
            "transparent" => "НЕТ СИГНАЛА",
            _ => "НЕИЗВЕСТНО"
        };

        /// <summary>
        /// Wash type 2 ignores maxPosts: 1–8 are posts, 9–16 are gates numbered 1–8, and higher
        /// numbers are sensors, so post 11 becomes gate 3. For type 1 or an unknown type with
        /// maxPosts 6, number 7 becomes sensor 7.
        /// </summary>
        private static string FormatLedPostLabel(string controllerId, int postNumber, string? washType, int maxPosts)
        {
            if (washType == "1")
            {
                // Ангар: посты 1…maxPosts, остальное — датчики
                if (postNumber < 1 || postNumber > maxPosts)
                    return $"Датчик {postNumber}";
                return $"Пост {postNumber}";
            }
            if (washType == "2")
            {
                if (postNumber <= 8)
                    return $"Пост {postNumber}";
                if (postNumber <= 16)
                    return $"Ворота {postNumber - 8}";
                return $"Датчик {postNumber}";
            }
            if (postNumber < 1 || postNumber > maxPosts)
                return $"Датчик {postNumber}";
            return $"Пост {postNumber}";
        }

        /// <summary>
        /// Writes one header line per controller that has stored lights.
        /// </summary>
        public void PrintTrafficLightStatus()
        {
            foreach (var kvp in _trafficLightStatuses)
            {
                Console.WriteLine($"Контроллер: {kvp.Key}");
                var lights = kvp.Value;
                if (lights != null)
                {
                    for (int i = 0; i < lights.Length; i++)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Byte n-1 goes to SettingN for up to 24 bytes, and extra bytes are ignored. The object is
        /// replaced whole and stored only under the given id, unlike wash type and post count. Its
        /// LastUpdated is what WaitForSettingsFromController polls.
        /// </summary>
        public void UpdateControllerSettings(string controllerId, byte[] settingsData)
        {
            // Null or empty data is logged and ignored, keeping any earlier settings.
            if (settingsData == null || settingsData.Length == 0)
            {
                Console.WriteLine($"⚠️ Пустые настройки для контроллера {controllerId}");
                return;
            }

            Console.WriteLine($"\n💾 СОХРАНЕНИЕ НАСТРОЕК КОНТРОЛЛЕРА {controllerId}");

            var settings = new ControllerSettings
            {
                ControllerId = controllerId,
                LastUpdated = DateTime.Now
            };

            // Сохраняем все 24 настройки
            if (settingsData.Length >= 1) settings.Setting1 = settingsData[0];
            if (settingsData.Length >= 2) settings.Setting2 = settingsData[1];
            if (settingsData.Length >= 3) settings.Setting3 = settingsData[2];
            if (settingsData.Length >= 4) settings.Setting4 = settingsData[3];
            if (settingsData.Length >= 5) settings.Setting5 = settingsData[4];
            if (settingsData.Length >= 6) settings.Setting6 = settingsData[5];
            if (settingsData.Length >= 7) settings.Setting7 = settingsData[6];
            if (settingsData.Length >= 8) settings.Setting8 = settingsData[7];
            if (settingsData.Length >= 9) settings.Setting9 = settingsData[8];
            if (settingsData.Length >= 10) settings.Setting10 = settingsData[9];
            if (settingsData.Length >= 11) settings.Setting11 = settingsData[10];
            if (settingsData.Length >= 12) settings.Setting12 = settingsData[11];
            if (settingsData.Length >= 13) settings.Setting13 = settingsData[12];
            if (settingsData.Length >= 14) settings.Setting14 = settingsData[13];
            if (settingsData.Length >= 15) settings.Setting15 = settingsData[14];
            if (settingsData.Length >= 16) settings.Setting16 = settingsData[15];
            if (settingsData.Length >= 17) settings.Setting17 = settingsData[16];
            if (settingsData.Length >= 18) settings.Setting18 = settingsData[17];
            if (settingsData.Length >= 19) settings.Setting19 = settingsData[18];
            if (settingsData.Length >= 20) settings.Setting20 = settingsData[19];
            if (settingsData.Length >= 21) settings.Setting21 = settingsData[20];
            if (settingsData.Length >= 22) settings.Setting22 = settingsData[21];
            if (settingsData.Length >= 23) settings.Setting23 = settingsData[22];
            if (settingsData.Length >= 24) settings.Setting24 = settingsData[23];

            _controllerSettings[controllerId] = settings;

            Console.WriteLine($"✅ Настройки контроллера {controllerId} сохранены");
            PrintSettings(settings);
        }

        /// <summary>
        /// Prints the 24 values as a decimal and hex table, with a separator after rows 8 and 16.
        /// </summary>
        private void PrintSettings(ControllerSettings settings)
        {
            Console.WriteLine($"📋 СОХРАНЕННЫЕ НАСТРОЙКИ для {settings.ControllerId}:");
            Console.WriteLine("┌─────┬───────┬─────────┐");
            Console.WriteLine("│ №   │ DEC   │ HEX     │");
            Console.WriteLine("├─────┼───────┼─────────┤");

            int[] settingsArray = {
                settings.Setting1, settings.Setting2, settings.Setting3, settings.Setting4,
                settings.Setting5, settings.Setting6, settings.Setting7, settings.Setting8,
                settings.Setting9, settings.Setting10, settings.Setting11, settings.Setting12,
                settings.Setting13, settings.Setting14, settings.Setting15, settings.Setting16,
                settings.Setting17, settings.Setting18, settings.Setting19, settings.Setting20,
                settings.Setting21, settings.Setting22, settings.Setting23, settings.Setting24
            };

            for (int i = 0; i < 24; i++)
            {
                // X2 pads to at least two hex digits, so 5 prints as 0x05.
                string hex = "0x" + settingsArray[i].ToString("X2");
                string decStr = settingsArray[i].ToString().PadLeft(3);

                Console.WriteLine($"│ {i + 1,-3} │ {decStr,-5} │ {hex,-7} │");

                if ((i + 1) % 8 == 0 && i < 23)
                {
                    Console.WriteLine("├─────┼───────┼─────────┤");
                }
            }

            Console.WriteLine("└─────┴───────┴─────────┘");
        }

        /// <summary>
        /// Counts above 20 are logged and then clamped to 20, while 0 is stored as is.
        /// </summary>
        public void UpdateControllerPostsCount(string controllerId, byte postsCount)
        {
            if (postsCount > MaxPostsHardware)
            {
                Console.WriteLine($"⚠️ ОШИБКА: data[306]={postsCount} > 20 для контроллера {controllerId}");
            }
            int n = Math.Min((int)postsCount, MaxPostsHardware);
            _controllerPostsCount[controllerId] = n;
            // DEC-идентификатор дублируется под HEX-ключом ("60" → "3C")
            if (byte.TryParse(controllerId, out var b))
                _controllerPostsCount[b.ToString("X2")] = n;
        }

        /// <summary>
        /// Tries the exact key, then the hex form of a decimal id. A hex id such as "3C" is not
        /// turned back into decimal here, and unknown ids give 8.
        /// </summary>
        public int GetControllerPostsCount(string controllerId)
        {
            if (_controllerPostsCount.TryGetValue(controllerId, out int postsCount))
                return Math.Min(postsCount, MaxPostsHardware);
            if (byte.TryParse(controllerId, out var b) && _controllerPostsCount.TryGetValue(b.ToString("X2"), out postsCount))
                return Math.Min(postsCount, MaxPostsHardware);
            return 8;
        }

        /// <summary>
        /// Сколько постов считать в статистике мойщика: не больше числа постов контроллера и не больше 20.
        /// Для ангара дополнительно ограничивается значением <c>Setting3</c> из настроек, если оно в пределах 1…20.
        /// </summary>
        public int GetEffectivePostsCountForStats(string controllerId)
        {
            // Non-hangar types use the protocol post count directly.
            int protocolPosts = GetControllerPostsCount(controllerId);
            string? wash = GetControllerWashTypeRaw(controllerId);
            if (wash != "1")
                return Math.Min(protocolPosts, MaxPostsHardware);

            ControllerSettings? s = null;
            // Settings are stored under the raw id only, so a decimal id also tries its hex form.
            if (!_controllerSettings.TryGetValue(controllerId, out s) && byte.TryParse(controllerId, out var bid))
                _controllerSettings.TryGetValue(bid.ToString("X2"), out s);

            // Example: 12 protocol posts with Setting3 = 10 give 10, while Setting3 = 0 or 25 is
            // ignored and 12 is used.
            if (s != null && s.Setting3 > 0 && s.Setting3 <= MaxPostsHardware)
                return Math.Min(Math.Min(protocolPosts, s.Setting3), MaxPostsHardware);
            return Math.Min(protocolPosts, MaxPostsHardware);
        }

        /// <summary>
        /// Writes are unlocked dictionary updates. Existing spots are patched under _lock, matching
        /// only the exact id string, not its hex alias.
        /// </summary>
        public void UpdateControllerWashType(string controllerId, byte washTypeByte)
        {
            var washType = washTypeByte.ToString();
            _controllerWashTypes[controllerId] = washType;
            if (byte.TryParse(controllerId, out var b))
                _controllerWashTypes[b.ToString("X2")] = washType;
            lock (_lock)
            {
                foreach (var spot in _status.Spots.Where(s => s.ControllerId == controllerId))
                    spot.ConTypeWash = washTypeByte;
            }
            Console.WriteLine($"🏷️ Контроллер {controllerId}: data[307] = {washType}");
        }

        /// <summary>
        /// Display text; any value other than "1" or "2", including an unknown id, gives the
        /// undetermined label.
        /// </summary>
        public string GetControllerWashType(string controllerId)
        {
            switch (GetControllerWashTypeRaw(controllerId))
            {
                case "1": return "Тип: ангар";
                case "2": return "Тип: раздельные посты";
                default: return "Тип: не определен";
            }
        }

        /// <summary> Сырой тип: "1" = ангар, "2" = посты, иначе null. </summary>
        public string? GetControllerWashTypeRaw(string controllerId)
        {
            string? raw = null;
            // Lookup order: the exact id, then the hex form of a decimal id, then the decimal form
            // of a hex id up to two characters. "A0" tries "A0", fails the decimal parse, then
            // tries "160"; a null id skips all three steps.
            if (!string.IsNullOrEmpty(controllerId) && _controllerWashTypes.TryGetValue(controllerId, out var w))
            {
                raw = w;
            }
            else if (byte.TryParse(controllerId, out var byId) && _controllerWashTypes.TryGetValue(byId.ToString("X2"), out w))
            {
                raw = w;
            }
            else if (controllerId?.Length <= 2 && byte.TryParse(controllerId, NumberStyles.HexNumber, null, out var byHex) && _controllerWashTypes.TryGetValue(byHex.ToString(), out w))
            {
                raw = w;
            }
            return raw == "1" || raw == "2" ? raw : null;
        }

        /// <summary>
        /// An unknown id gets a new unstored object with LastUpdated MinValue, which
        /// WaitForSettingsFromController treats as not yet received.
        /// </summary>
        public ControllerSettings GetControllerSettings(string controllerId)
        {
            if (_controllerSettings.TryGetValue(controllerId, out var settings))
                return settings;
            if (byte.TryParse(controllerId, out var byteId) && _controllerSettings.TryGetValue(byteId.ToString("X2"), out settings))
                return settings;
            return new ControllerSettings { ControllerId = controllerId, LastUpdated = DateTime.MinValue };
        }

        /// <summary>
        /// The request time is stored before the 0xC2 command is queued, so any reply counts as
        /// newer. It is keyed by the string id, so the wait must use the same spelling.
        /// </summary>
        public void AddGetSettingsCommand(byte controllerIdByte, string controllerIdStr)
        {
            _lastSettingsRequestTime[controllerIdStr] = DateTime.UtcNow;
            AddCommandToController(controllerIdByte, new byte[] { 0xC2 });
        }

        /// <summary>
        /// Polls every 80 ms until the settings' LastUpdated is later than the request time, or the
        /// timeout passes; 4000 ms allows about 50 polls. With no recorded request, settings
        /// updated from 10 seconds before the call onward are accepted.
        /// </summary>
        public async Task<bool> WaitForSettingsFromController(string controllerId, int timeoutMs = 4000)
        {
            if (!_lastSettingsRequestTime.TryGetValue(controllerId, out var requestTime))
                requestTime = DateTime.UtcNow.AddSeconds(-10);
            int pollInterval = 80; // опрос раз в 80 мс
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                var settings = GetControllerSettings(controllerId);
                // LastUpdated is local time from DateTime.Now, converted to UTC to compare with
                // the UTC request time. The MinValue placeholder never passes.
                if (settings.LastUpdated.ToUniversalTime() > requestTime)
                    return true;
                await Task.Delay(pollInterval);
            }
            return false;
        }
    }
}
