using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Navigator_Server_v._1._0
{
    /// <summary> Учтённая помывка: пост был красным не меньше заданного времени, затем зелёным. </summary>
    public class WashRecord
    {
        public long Id { get; set; }
        public DateTime WashedAt { get; set; }
        public string ControllerId { get; set; } = string.Empty;
        public int PostNumber { get; set; }
        public double DurationSeconds { get; set; }
    }

    /// <summary>
    /// База SQLite рядом с исполняемым файлом: помывки (статистика) и журнал событий.
    /// Каждая операция открывает свой контекст; время хранится в UTC.
    /// </summary>
    public class WashStatsDbContext : DbContext
    {
        private static readonly string DbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wash_stats.db");
        private static readonly object InitLock = new object();
        private static bool _created;

        public DbSet<WashRecord> Washes => Set<WashRecord>();
        public DbSet<EventJournalRow> JournalRows => Set<EventJournalRow>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite("Data Source=" + DbPath);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // SQLite не хранит DateTimeKind: при чтении время помечается как UTC
            modelBuilder.Entity<WashRecord>().Property(w => w.WashedAt)
                .HasConversion(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
            modelBuilder.Entity<WashRecord>().HasIndex(w => w.WashedAt);
            modelBuilder.Entity<EventJournalRow>().Property(r => r.AtUtc)
                .HasConversion(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
            modelBuilder.Entity<EventJournalRow>().HasIndex(r => r.AtUtc);
        }

        /// <summary> Контекст с созданной схемой (создаётся при первом обращении). </summary>
        public static WashStatsDbContext Open()
        {
            var db = new WashStatsDbContext();
            if (!_created)
            {
                lock (InitLock)
                {
                    if (!_created)
                    {
                        db.Database.EnsureCreated();
                        _created = true;
                    }
                }
            }
            return db;
        }

        /// <summary> Помывки в интервале UTC [fromUtc, toUtc), по времени. </summary>
        public static List<WashRecord> QueryWashes(DateTime fromUtc, DateTime toUtc)
        {
            using var db = Open();
            return db.Washes
                .Where(w => w.WashedAt >= fromUtc && w.WashedAt < toUtc)
                .OrderBy(w => w.WashedAt)
                .ToList();
        }

        /// <summary> Записать помывку; ошибка записи только логируется. </summary>
        public static void RecordWash(string controllerId, int postNumber, double durationSeconds)
        {
            try
            {
                using var db = Open();
                db.Washes.Add(new WashRecord
                {
                    WashedAt = DateTime.UtcNow,
                    ControllerId = controllerId ?? string.Empty,
                    PostNumber = postNumber,
                    DurationSeconds = Math.Round(durationSeconds, 1)
                });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Ошибка записи помывки в базу: " + ex.Message);
            }
        }
    }
}
