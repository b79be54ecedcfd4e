/*
 * Holds a list of entries and an optional start hour, with a deep-copying constructor, a
 * list-adopting constructor and merging.
 */
namespace MetaFOAM;

/// <summary>A list of entries with an optional start hour of the year.</summary>
public class Setting
{
    public int? StartHourOfYear { get; set; }
    public List<Entry> Entries { get; } = new List<Entry>();

    public Setting() { }

    public Setting(Setting toCopy)
    {
        var copiedEntries = new List<Entry>();
        foreach (var entry in toCopy.Entries)
        {
            // Each Entry is copied, so the new Setting shares no Entry objects with toCopy.
            copiedEntries.Add(new Entry(entry));
        }
        Entries = copiedEntries;
        StartHourOfYear = toCopy.StartHourOfYear;
    }

    public Setting(List<Entry> entries)
    {
        // The given list is used directly, so changes made through either reference are seen by
        // both. StartHourOfYear stays null.
        Entries = entries;
    }

    public override string ToString() => $"Settings with {Entries.Count} entries";

    public void AddSetting(Setting otherSetting)
    {
        // Entries are appended by reference, not copied. The start hour is replaced only when the
        // other Setting has one; otherwise the current hour is kept.
        Entries.AddRange(otherSetting.Entries);
        if (otherSetting.StartHourOfYear.HasValue)
            StartHourOfYear = otherSetting.StartHourOfYear;
    }

    public void AddEntry(Entry entry) => Entries.Add(entry);
}
