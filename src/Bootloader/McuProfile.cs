/*
 * Lists the target chips, each pairing an id byte with the page size and application end that
 * EvtadorBootProtocol.ApplyProfile copies into the shared settings.
 */
using System.Linq;

namespace Navigator_Server_v._1._0.Bootloader;

/// <summary>
/// Параметры цели прошивки.
/// </summary>
public sealed class McuProfile
{
    public static readonly McuProfile[] All =
    [
        new("ATmega128",   128, 256, 122_880),
        new("ATmega32",     32, 128,  28_672),
        new("ATmega328P",   50, 128,  28_672),
        new("ATmega8",       8,  64,   6_144),
    ];

    public string Name { get; }
    public byte Id { get; }
    public int PageSize { get; }
    public uint AppEnd { get; }

    public McuProfile(string name, byte id, int pageSize, uint appEnd)
    {
        Name = name;
        Id = id;
        PageSize = pageSize;
        AppEnd = appEnd;
    }

    /// <summary>
    /// Returns the first profile with that id, or null when none matches.
    /// </summary>
    public static McuProfile? ById(byte id) => All.FirstOrDefault(m => m.Id == id);
}
