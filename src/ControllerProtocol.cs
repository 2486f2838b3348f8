using System.Collections.Generic;

namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// Общие сведения о командах контроллера.
    /// </summary>
    public static class ControllerProtocol
    {
        /// <summary>
        /// Команды из очереди сайта, которые остаются в очереди до подтверждения (FF CB … эхо,
        /// кадр C9 или кадр с тем же кодом). C2, C8, C9 и команды табло CB/CC/CE обрабатываются
        /// своими ветками цикла опроса.
        /// </summary>
        public static readonly HashSet<byte> CommandsRequiringAck = new() { 0xC0, 0xC1, 0xC3, 0xC4, 0xC5, 0xCF };

        /// <summary> Подписи 24 байт блока настроек (ответ C2 / запись C3). </summary>
        public static readonly string[] ConfigBlockFieldLabelsRu =
        {
            "Поле 1", "Поле 2", "Число постов", "Поле 4", "Поле 5", "Поле 6", "Поле 7", "Поле 8",
            "Поле 9", "Поле 10", "Поле 11", "Поле 12", "Поле 13", "Поле 14", "Поле 15", "Поле 16",
            "Поле 17", "Поле 18", "Поле 19", "Поле 20", "Поле 21", "Поле 22", "Поле 23", "Поле 24"
        };
    }

    /// <summary>
    /// Строки журнала событий на русском.
    /// </summary>
    public static class JournalSummaryRu
    {
        /// <summary> Команда светофору, отправленная с сайта. </summary>
        public static string WebTrafficLightCommand(int lightNumber, string status)
        {
            string text = status switch
            {
                "green" => "зелёный",
                "red" => "красный",
                "red_cross" => "крест",
                _ => status
            };
            return $"Команда с сайта: светофор {lightNumber} — {text}";
        }
    }
}
