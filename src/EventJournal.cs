/*
 * Records and reads journal rows through a WashStatsDbContext that each method opens for its own
 * call and disposes at the end. Append is fire-and-forget: a failure is printed to the console and
 * never reaches the caller. Query narrows rows by time window and post, orders them, then pages
 * them. ClearAll reports failure as -1 instead of throwing. The methods share no state beyond the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Navigator_Server_v._1._0
{
    /// <summary> Строка журнала событий. </summary>
    public class EventJournalRow
    {
        public long Id { get; set; }
        public DateTime AtUtc { get; set; }
        /// <summary> "controller" или "web". </summary>
        public string Source { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public int? Post { get; set; }
    }

    /// <summary>
    /// Журнал событий (светофоры, датчики, кнопки, команды с сайта) в базе WashStatsDbContext.
    /// </summary>
    public static class EventJournal
    {
        /// <summary>
        /// Null source, type or summary are stored as empty strings. The timestamp is taken in UTC
        /// at the moment of the call, not when the event happened.
        /// </summary>
        public static void Append(string source, string type, string summary, int? post)
        {
            // The catch below swallows every exception, so a database outage never interrupts the
            // code that raised the event.
            try
            {
                using var db = WashStatsDbContext.Open();
                db.JournalRows.Add(new EventJournalRow
                {
                    AtUtc = DateTime.UtcNow,
                    Source = source ?? string.Empty,
                    Type = type ?? string.Empty,
                    Summary = summary ?? string.Empty,
                    Post = post
                });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка записи в журнал событий: " + ex.Message);
            }
        }

        /// <summary>
        /// Выборка: limit 1…1000, offset ≥ 0; границы UTC [fromUtc, toUtc); posts — только эти посты.
        /// </summary>
        public static List<EventJournalRow> Query(int limit, int offset, DateTime? fromUtc, DateTime? toUtc, bool ascending, List<int>? posts)
        {
            // Out-of-range paging is corrected rather than rejected: a limit of 0 becomes 1, 5000
            // becomes 1000, and an offset of -3 becomes 0.
            limit = Math.Clamp(limit, 1, 1000);
            offset = Math.Max(0, offset);
            using var db = WashStatsDbContext.Open();
            IQueryable<EventJournalRow> q = db.JournalRows;
            if (fromUtc.HasValue)
                q = q.Where(r => r.AtUtc >= fromUtc.Value);
            if (toUtc.HasValue)
                q = q.Where(r => r.AtUtc < toUtc.Value);
            // A null or empty list means no post filter. With a filter, rows whose Post is null
            // are always excluded.
            if (posts != null && posts.Count > 0)
                q = q.Where(r => r.Post.HasValue && posts.Contains(r.Post.Value));
            // Id breaks ties between rows with the same AtUtc, so pages taken with Skip/Take keep
            // a stable order.
            q = ascending
                ? q.OrderBy(r => r.AtUtc).ThenBy(r => r.Id)
                : q.OrderByDescending(r => r.AtUtc).ThenByDescending(r => r.Id);
            return q.Skip(offset).Take(limit).ToList();
        }

        /// <summary> Удалить все записи; число удалённых или -1 при ошибке. </summary>
        public static int ClearAll()
        {
            try
            {
                using var db = WashStatsDbContext.Open();
                // ExecuteDelete deletes in bulk on the database side without loading the rows, and
                // returns the number of rows deleted.
                return db.JournalRows.ExecuteDelete();
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка очистки журнала событий: " + ex.Message);
                return -1;
            }
        }
    }
}
