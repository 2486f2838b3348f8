using System;
using System.Collections.Generic;

namespace Navigator_Server_v._1._0
{
    /// <summary>
    /// Разобранный входящий кадр от контроллера (FC FF … или устаревший FF …).
    /// </summary>
    public class ProtocolMessage
    {
        public byte Command { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public ushort Checksum { get; set; }
        /// <summary> Адрес контроллера из заголовка кадра; null, если кадр его не несёт. </summary>
        public byte? ParsedControllerAddr { get; set; }
        public bool InboundUsedLegacyFfPath { get; set; }
        /// <summary> Кадр UART-табло (FF C1 / FF C6 / FF C0 … FD), не для ПК. </summary>
        public bool InboundUartTabloNoise { get; set; }
    }

    /// <summary>
    /// Состояние одной петли (датчика) из кадра C9.
    /// </summary>
    public class ControllerMessage
    {
        public string ControllerId { get; set; } = string.Empty;
        public int SpotNumber { get; set; }
        public bool IsOccupied { get; set; }
        public int SpotZamer { get; set; }
        public int SpotZero { get; set; }
        public int SpotSens { get; set; }
        public int SpotPorog { get; set; }
        public int Adress { get; set; }
        public int Adress1 { get; set; }
        public string Isloop { get; set; } = string.Empty;
        public string Post_Gate { get; set; } = string.Empty;
        public int DipPeerAdress { get; set; }
        public int LoopStateByte { get; set; }
        public List<int> LoopAuxBytes { get; set; } = new();
        public byte[]? TrafficLightStatuses { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Спот на карте датчиков.
    /// </summary>
    public class ParkingSpot
    {
        public int Id { get; set; }
        public string ControllerId { get; set; } = string.Empty;
        public int SpotNumber { get; set; }
        public bool IsOccupied { get; set; }
        public DateTime LastUpdate { get; set; }
        public int Zero { get; set; }
        public int Zamer { get; set; }
        public int Sens { get; set; }
        public int Porog { get; set; }
        public int Adress1 { get; set; }
        public int Adress { get; set; }
        public string Isloop { get; set; } = string.Empty;
        public int DipPeerAdress { get; set; }
        public int LoopStateByte { get; set; }
        public List<int> LoopAuxBytes { get; set; } = new();
        /// <summary> Тип мойки контроллера (1 — ангар, 2 — посты), -1 — неизвестен. </summary>
        public int ConTypeWash { get; set; } = -1;
    }

    /// <summary>
    /// Сводное состояние мойки для API и страниц.
    /// </summary>
    public class ParkingStatus
    {
        public int TotalSpots { get; set; }
        public int OccupiedSpots { get; set; }
        public List<ParkingSpot> Spots { get; set; } = new();
        public List<string> ControllerIds { get; set; } = new();
        public Dictionary<string, string> ControllerWashTypes { get; set; } = new();
        public int TotalPosts { get; set; }
        public Dictionary<string, int> ControllerPostsCount { get; set; } = new();
        public int RedLightsCount { get; set; }
        public int RedCrossLightsCount { get; set; }
        public int DailyWashedCars { get; set; }
        /// <summary> Ключ "контроллер:ДИП" → 16 байт C1 (shadow). </summary>
        public Dictionary<string, List<int>> C1PayloadByController { get; set; } = new();
    }

    /// <summary>
    /// Статус светофора поста: transparent, red, green, red_cross.
    /// </summary>
    public class TrafficLightStatus
    {
        public string ControllerId { get; set; } = string.Empty;
        public int LightNumber { get; set; }
        public string Status { get; set; } = "transparent";
        public DateTime LastChanged { get; set; }
    }

    /// <summary>
    /// 24 байта блока настроек контроллера (ответ C2 / запись C3).
    /// </summary>
    public class ControllerSettings
    {
        public string ControllerId { get; set; } = string.Empty;
        public DateTime LastUpdated { get; set; }
        public int Setting1 { get; set; }
        public int Setting2 { get; set; }
        public int Setting3 { get; set; }
        public int Setting4 { get; set; }
        public int Setting5 { get; set; }
        public int Setting6 { get; set; }
        public int Setting7 { get; set; }
        public int Setting8 { get; set; }
        public int Setting9 { get; set; }
        public int Setting10 { get; set; }
        public int Setting11 { get; set; }
        public int Setting12 { get; set; }
        public int Setting13 { get; set; }
        public int Setting14 { get; set; }
        public int Setting15 { get; set; }
        public int Setting16 { get; set; }
        public int Setting17 { get; set; }
        public int Setting18 { get; set; }
        public int Setting19 { get; set; }
        public int Setting20 { get; set; }
        public int Setting21 { get; set; }
        public int Setting22 { get; set; }
        public int Setting23 { get; set; }
        public int Setting24 { get; set; }
    }

    /// <summary>
    /// Пост в снимке LED-табло.
    /// </summary>
    public class LedBoardPostDto
    {
        public int PostNumber { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string RawStatus { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
    }
}
