using System.Net;
using System.Text;

namespace Navigator_Server_v._1._0
{
    public partial class ParkingWebServer
    {
        /// <summary> Страница полного мониторинга. </summary>
        private string GenerateDashboardHtml(ParkingStatus status, string pathPrefix = "")
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"UTF-8\"><title>Полный мониторинг</title></head><body>");
            sb.Append($"<h1>{WebUtility.HtmlEncode(TcpPortStorage.LoadWashName())}</h1>");
            sb.Append($"<p>Датчиков: {status.TotalSpots}, занято: {status.OccupiedSpots}, постов: {status.TotalPosts}, помыто за сутки: {status.DailyWashedCars}</p>");
            sb.Append("<ul>");
            foreach (var spot in status.Spots)
                sb.Append($"<li>{WebUtility.HtmlEncode(spot.ControllerId)}: {spot.Adress1} {WebUtility.HtmlEncode(spot.Isloop)} — {(spot.IsOccupied ? "занят" : "свободен")}</li>");
            sb.Append("</ul></body></html>");
            return sb.ToString();
        }
    }
}
