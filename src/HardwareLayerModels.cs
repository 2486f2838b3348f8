using System;
using System.Collections.Generic;

namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// Статус реле для конкретного контроллера
    /// </summary>
    public class RelayStatus
    {
        public int RelayNumber { get; set; }
        public bool IsActive { get; set; }
        public string ControllerId { get; set; } = string.Empty;
        public DateTime LastChanged { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Запрос на управление светофором
    /// </summary>
    public class TrafficLightControlRequest
    {
        public int LightNumber { get; set; }
        public string ControllerId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "transparent" when a request omits Status, so a light command without a
        /// colour still carries this value.
        /// </summary>
        public string Status { get; set; } = "transparent";
    }

    /// <summary>
    /// Запрос на управление постом мойки
    /// </summary>
    public class PostCleanControlRequest
    {
        public int PostNumber { get; set; }
        public string ControllerId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a request that leaves out Active switches the post on rather than
        /// off.
        /// </summary>
        public bool Active { get; set; } = true;
    }

    /// <summary>
    /// Запрос на управление реле
    /// </summary>
    public class RelayControlRequest
    {
        public int RelayNumber { get; set; }
        public bool IsActive { get; set; }
        public string ControllerId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Запрос на сохранение настроек контроллера
    /// </summary>
    public class SaveControllerSettingsRequest
    {
        public string ControllerId { get; set; } = string.Empty;
        /// <summary>
        /// Keys are setting names and values are integers; a repeated key in JSON input is handled
        /// by the deserializer, not by this class.
        /// </summary>
        public Dictionary<string, int> Settings { get; set; } = new Dictionary<string, int>();
    }

    /// <summary>
    /// Команда для светодиодного табло постов
    /// </summary>
    public class TabloCommandRequest
    {
        /// <summary>
        /// No initializer, so this is null unless the request supplies it.
        /// </summary>
        public string RowAddress { get; set; }
        /// <summary>
        /// Both tablo requests fall back to controller "160" when none is given, unlike the other
        /// requests, whose ControllerId defaults to an empty string.
        /// </summary>
        public string ControllerId { get; set; } = "160";
    }

    public class TabloSetAddressesRequest
    {
        /// <summary>
        /// Null when the request body omits the list; readers must check before iterating.
        /// </summary>
        public List<TabloPostAddressEntry> Addresses { get; set; }
        public string ControllerId { get; set; } = "160";
    }

    public class TabloPostAddressEntry
    {
        public int Row { get; set; }
        public string RowAddress { get; set; } = "A0";
        public int Adress1 { get; set; }
        public int Adress2 { get; set; }
    }

    /// <summary>
    /// Unified LED board snapshot payload.
    /// </summary>
    public class LedBoardSnapshot
    {
        public string ControllerId { get; set; } = string.Empty;
        public string WashName { get; set; } = string.Empty;
        public List<string> ControllerIds { get; set; } = new();
        public List<LedBoardPostDto> Posts { get; set; } = new();
        public int TotalPosts { get; set; }
        public int FreeCount { get; set; }
        public int BusyCount { get; set; }
        public int ClosedCount { get; set; }
        public string Summary { get; set; } = string.Empty;
        /// <summary>
        /// Local server time, not UTC, like RelayStatus.LastChanged.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public Dictionary<string, string> PollKeys { get; set; } = new();
    }

    /// <summary>
    /// Запрос на перепрошивку модуля через UART bootloader.
    /// </summary>
    public class BootloaderProgramRequest
    {
        public string? ControllerId { get; set; }
        public string? UartAddress { get; set; }
        /// <summary>
        /// Not nullable-annotated yet has no default, so it is null if the request leaves it out.
        /// </summary>
        public string HexContent { get; set; }
        public bool Verify { get; set; } = true;
        /// <summary>
        /// Erase is off and Verify and GoApp are on unless the request sets them.
        /// </summary>
        public bool Erase { get; set; } = false;
        public bool GoApp { get; set; } = true;
    }

    /// <summary>
    /// Запрос на обнуление петли (C0)
    /// </summary>
    public class ResetSpotRequest
    {
        public string ControllerId { get; set; } = string.Empty;
        public int SpotNumber { get; set; }
        public int Adress1 { get; set; }
        public int DipDetectorAdress { get; set; }
        public string Isloop { get; set; } = string.Empty;
    }

    /// <summary>
    /// Запрос с одним идентификатором контроллера
    /// </summary>
    public class ControllerRequest
    {
        public string ControllerId { get; set; }
    }

    /// <summary>
    /// Запрос на запуск TCP сервера на порту
    /// </summary>
    public class TcpRestartRequest
    {
        public int Port { get; set; }
    }

    /// <summary>
    /// Запрос на сохранение настроек ДИП (C1)
    /// </summary>
    public class SaveSettingsRequest
    {
        public string ControllerId { get; set; } = string.Empty;
        public string Isloop { get; set; } = string.Empty;
        public int Adress1 { get; set; }
        public int Sens { get; set; }
        public int Porog { get; set; }
        public List<int>? C1Payload { get; set; }
    }
}
