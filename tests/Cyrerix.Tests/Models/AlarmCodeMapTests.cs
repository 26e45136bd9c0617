/*
 * Checks the static AlarmCodeMap tables: SIA alarm and restore codes linked in both directions
 * with lookups ignoring case, the Contact ID entry for 111, and the NormalizedView rows that merge
 * both tables per event type.
 */
using Cyrerix.Models;

namespace Cyrerix.Tests.Models;

public class AlarmCodeMapTests
{
    [Fact]
    public void SiaRestoreLinksGoBothWaysIgnoringCase()
    {
        // The lowercase "ba" finds BA's restore codes in this order; a code with no links, known
        // or not, gives an empty list rather than null.
        Assert.Equal(["BH", "BR", "BC"], AlarmCodeMap.GetSiaRestoreCodes("ba"));
        Assert.Equal("BA", AlarmCodeMap.GetSiaAlarmCodeForRestore("BR"));
        Assert.Empty(AlarmCodeMap.GetSiaRestoreCodes("ZZ"));
        Assert.Empty(AlarmCodeMap.GetSiaRestoreCodes("AB"));
        Assert.Null(AlarmCodeMap.GetSiaAlarmCodeForRestore("ZZ"));
    }

    [Fact]
    public void ContactIdCodesClassifyTheEvent()
    {
        var entry = AlarmCodeMap.ContactId[111];
        Assert.Equal((EventDomain.Fire, "SmokeDetected", EventNature.Alarm, EventSeverity.Critical),
            (entry.Domain, entry.EventType, entry.Nature, entry.Severity));
        Assert.False(AlarmCodeMap.ContactId.ContainsKey(999));
    }

    [Fact]
    public void NormalizedViewMergesBothTablesPerEventType()
    {
        // Exactly one row per event type: Single fails if BurglaryAlarm appears twice or not at
        // all.
        var row = Assert.Single(AlarmCodeMap.NormalizedView, r => r.EventType == "BurglaryAlarm");
        Assert.Equal(["AA", "AU", "BA", "BE", "LA", "LH"], row.SiaTriggerCodes);
        Assert.Equal(["BC", "BH", "BJ", "BR", "LJ", "LR"], row.SiaRestoreCodes.Select(r => r.Code));
        Assert.Equal(EventSeverity.High, row.MaxSeverity);
        Assert.Equal(EventDomain.Intrusion, row.Domain);
        Assert.Contains(130, row.CidCodes);
        // The UnknownEvent row is expected last in the view.
        Assert.Equal("UnknownEvent", AlarmCodeMap.NormalizedView[^1].EventType);
        Assert.True(AlarmCodeMap.NormalizedView.Single(r => r.EventType == "BurglaryVerified").IsVerified);
    }
}
