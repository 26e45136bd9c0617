/*
 * Holds two static lookup tables, Sia keyed by two-letter strings and ContactId keyed by integers,
 * each mapping a code to an AlarmCodeEntry with a domain, a second label, an event type, a nature,
 * a severity and optional restore links. GetSiaRestoreCodes and GetSiaAlarmCodeForRestore answer
 * lookups straight from Sia, while BuildNormalizedView folds both tables into one row per event
 * type. All state is static: the tables are filled by their initializers and NormalizedView is
 * computed once from them when the class initializes. Static field initializers run in textual
 * order, so both tables must stay declared above NormalizedView.
 */
namespace Cyrerix.Models;

/// <summary>
/// There is no instance state; every member reads the two tables or the view built from them. Both
/// lookup methods touch the static field Sia, which forces the type initializer to run all three
/// field initializers first. An exception in any of them, such as a duplicate ContactId key, then
/// surfaces as a TypeInitializationException on that call and on every later use of the class.
/// </summary>
public static class AlarmCodeMap
{
    /// <summary>
    /// Looks the code up in Sia without regard to case, so "aa" and "AA" reach the same entry, then
    /// splits that entry's RestoredBy text on commas. RemoveEmptyEntries drops blanks from stray or
    /// doubled commas, so "FR,,FJ" gives ["FR","FJ"]. Items are not trimmed, so text written as
    /// "FR, FJ" would yield " FJ" with a leading space. An unknown code, or an entry whose
    /// RestoredBy is null or empty, gives an empty array rather than null, so callers can loop over
    /// the result without a null check; a null argument makes the dictionary throw
    /// ArgumentNullException.
    /// </summary>
    public static string[] GetSiaRestoreCodes(string alarmCode) =>
        Sia.TryGetValue(alarmCode, out var entry) && entry.RestoredBy is { Length: > 0 }
            ? entry.RestoredBy.Split(',', StringSplitOptions.RemoveEmptyEntries)
            : [];

    /// <summary>
    /// Returns the RelatedAlarm stored on the entry for this code, matching the code
    /// case-insensitively, and null when Sia has no such key. The entry's nature is not checked, so
    /// any entry is read this way, not only Restore ones. The value comes from the restore entry
    /// alone and is never compared with the RestoredBy text of the alarm it names, so this lookup
    /// and GetSiaRestoreCodes are separate data that need not round-trip. For the table entry "BR"
    /// the result is "BA".
    /// </summary>
    public static string? GetSiaAlarmCodeForRestore(string restoreCode) =>
        Sia.TryGetValue(restoreCode, out var entry) ? entry.RelatedAlarm : null;

    /// <summary>
    /// Mutable scratch bucket for one event type while BuildNormalizedView walks both tables. It
    /// never leaves that method: each bucket is projected into a NormalizedRow at the end. Its
    /// fields are plain public fields because only the loops in that method write them. Each list
    /// is appended in dictionary enumeration order and is sorted only during the final projection.
    /// </summary>
    private sealed class RowAccumulator
    {
        /// <summary>
        /// Seeded from whichever entry first creates the row. After that it changes only when a Sia
        /// Alarm or Trouble entry is strictly more severe than MaxSeverity. Domain and MaxSeverity
        /// are always assigned together, so Domain always belongs to the entry that set the current
        /// MaxSeverity.
        /// </summary>
        public EventDomain Domain;
        /// <summary>
        /// Starts at the seed entry's severity, whatever that entry's nature is, and is lowered
        /// only by Sia triggers. Ties keep the earlier value, and ContactId entries never change it
        /// once the row exists. Example: every Sia LateToArm entry (OA, OL, OT) is Low, so the row
        /// starts at Low and OT ties without changing it. ContactId 455 (Alarm, Medium) is then
        /// ignored for severity, so the row stays Low.
        /// </summary>
        public EventSeverity MaxSeverity;
        /// <summary>
        /// Set when any Sia trigger, or any ContactId entry of any nature, has IsVerifiedAlarm.
        /// Once true it is never reset. In these tables the BurglaryVerified row gets it from BG,
        /// BM, BV and ContactId 139, and FireVerified gets it from FM and FV.
        /// </summary>
        public bool IsVerified;
        /// <summary>
        /// Sia codes whose nature is Alarm or Trouble. Only these take part in choosing MaxSeverity
        /// and Domain, and only these set IsVerified on the Sia side.
        /// </summary>
        public List<string> SiaTrigger = [];
        /// <summary>
        /// Sia Restore codes, each paired with the RelatedAlarm stored on it. The pair sits in the
        /// row of the restore entry's own event type, which may differ from the alarm's event type.
        /// For example, ("AR", "AT") lands in the MainsRestored row, while AT itself is grouped
        /// under MainsFailure.
        /// </summary>
        public List<(string Code, string RelatedAlarm)> SiaRestore = [];
        /// <summary>
        /// Every other Sia code with its nature stored beside it, so Status, Bypass, Test, Command
        /// and OpenClose entries stay distinguishable after grouping even though they share one
        /// list.
        /// </summary>
        public List<(string Code, EventNature Nature)> SiaOther = [];
        /// <summary>
        /// All ContactId codes of this event type, whatever their nature. Unlike the Sia side they
        /// are not split by nature, so in the BurglaryAlarm row the restore 406 and the test 613
        /// sit in the same list as the alarm 130.
        /// </summary>
        public List<int> Cid = [];
    }

    /// <summary>
    /// Groups both tables by event type in two passes, Sia first and ContactId second, then turns
    /// each bucket into a NormalizedRow with sorted lists and sorts the rows. The pass order
    /// matters: an event type that Sia already covers keeps its Sia-derived domain and severity.
    /// ContactId only seeds those values for event types Sia never mentions. It reads both tables,
    /// so it works only after their initializers have run, which the position of NormalizedView
    /// ensures. Empty tables would simply give an empty list.
    /// </summary>
    private static IReadOnlyList<NormalizedRow> BuildNormalizedView()
    {
        // Keyed case-insensitively, so event types that differ only in letter case share one
        // bucket. The key keeps the spelling of whichever entry created the bucket, and that
        // spelling is what the final sort and the exact UnknownEvent test see.
        var rows = new Dictionary<string, RowAccumulator>(StringComparer.OrdinalIgnoreCase);

        // Each pair is deconstructed into the code and its entry. Dictionary enumeration order is
        // not specified by the collection, yet it decides which entry seeds a new bucket and, on
        // severity ties, which domain survives. Event types whose entries span several domains can
        // therefore depend on it.
        foreach (var (code, entry) in Sia)
        {
            // The first entry of an event type creates its bucket; every later entry of the same
            // type reuses it, so each event type yields exactly one row.
            if (!rows.TryGetValue(entry.EventType, out var row))
            {
                // Seeds Domain and MaxSeverity from this first entry even when it is a Restore,
                // Bypass, Status or Test entry. A row that never gets a trigger keeps these seed
                // values. ValidAccess has only Restore and Status entries in Sia, all
                // AccessControl and Info, so its row is AccessControl and Info whichever entry
                // comes first.
                row = new RowAccumulator { Domain = entry.Domain, MaxSeverity = entry.Severity };
                rows[entry.EventType] = row;
            }

            // Sorts each Sia entry into one of three lists by nature. Only the Alarm/Trouble
            // branch can change severity, domain or the verified flag.
            switch (entry.Nature)
            {
                // Alarm and Trouble share this branch, so a trouble such as AT (MainsFailure)
                // counts as a trigger for grouping exactly as an alarm does.
                case EventNature.Alarm:
                case EventNature.Trouble:
                    // Sia keys are unique, so each code lands in one list of one row and no
                    // duplicate filtering is needed.
                    row.SiaTrigger.Add(code);
                    if (entry.Severity < row.MaxSeverity) // Critical is 0: lower is more severe
                    {
                        // Replacing domain together with severity makes the row report the domain
                        // of its most severe trigger, not the domain of the seed entry.
                        row.MaxSeverity = entry.Severity;
                        row.Domain = entry.Domain;
                    }
                    // Works as a sticky OR: one verified trigger marks the whole row, and a later
                    // unverified trigger cannot clear it.
                    if (entry.IsVerifiedAlarm) row.IsVerified = true;
                    break;
                // Restore entries never affect severity, domain or the verified flag, even though
                // they share the row with the triggers they answer.
                case EventNature.Restore:
                    // Stores the restore code with the alarm code it names, for example ("FJ",
                    // "FA") in the FireAlarm row. GetSiaAlarmCodeForRestore reads the same
                    // RelatedAlarm value.
                    row.SiaRestore.Add((code, entry.RelatedAlarm!));
                    break;
                // Catches every nature not named above. In these tables that means Status, Bypass,
                // Test, Command and OpenClose, and any nature added later lands here too unless a
                // case is added for it.
                default:
                    row.SiaOther.Add((code, entry.Nature));
                    break;
            }
        }

        // Runs after the Sia pass, so it finds buckets already created for every event type that
        // Sia covers. It only appends codes and the verified flag to those buckets.
        foreach (var (cid, entry) in ContactId)
        {
            // Takes this branch only for event types that Sia never uses, such as FlameDetected,
            // HighTemp, LowTemp, WaterLeak, LowBattery, ArmedStay, RequestToExit and FailToClose.
            if (!rows.TryGetValue(entry.EventType, out var row))
            {
                // Domain and severity come from the ContactId entry that opens the bucket and are
                // never revised afterwards. For LowBattery, 311 (High) would set the row's
                // severity only if it were the first LowBattery code enumerated; otherwise 302,
                // 309, 342 or 385 decides.
                row = new RowAccumulator { Domain = entry.Domain, MaxSeverity = entry.Severity };
                rows[entry.EventType] = row;
            }
            // Appends every code here whatever its nature. An existing Sia-built bucket keeps its
            // own domain, so WaterFlow stays Environmental from WS while the Fire-domain codes
            // 113, 201 and 204 only join its list. ContactId keys are unique, so no code repeats
            // within a row.
            row.Cid.Add(cid);
            // Unlike the Sia pass, this reads IsVerifiedAlarm from entries of any nature. In this
            // table only 139 sets it, and that marks the BurglaryVerified row.
            if (entry.IsVerifiedAlarm) row.IsVerified = true;
        }

        // Turns each bucket into a NormalizedRow and sorts every list: trigger codes as strings,
        // restore and other pairs by their code, and ContactId codes numerically, so 130, 133, 134
        // come out in that order. Rows then sort by a 0/1 key that puts the exact, case-sensitive
        // "UnknownEvent" row last. Next comes the text of the Domain enum name, which is
        // alphabetical (AccessControl before Environmental before Fire) rather than by enum value.
        // Event type comes last. String keys use the default, culture-aware comparer.
        return rows
            .Select(kv => new NormalizedRow(
                kv.Key,
                kv.Value.Domain,
                kv.Value.MaxSeverity,
                kv.Value.IsVerified,
                kv.Value.SiaTrigger.Order().ToList(),
                kv.Value.SiaRestore.OrderBy(x => x.Code).ToList(),
                kv.Value.SiaOther.OrderBy(x => x.Code).ToList(),
                kv.Value.Cid.Order().ToList()))
            .OrderBy(r => r.EventType == "UnknownEvent" ? 1 : 0)
            .ThenBy(r => r.Domain.ToString())
            .ThenBy(r => r.EventType)
            .ToList();
    }


    /// <summary>
    /// Two-letter codes keyed case-insensitively, so both lookups and the grouped view treat "fa"
    /// as "FA". Entries are set with indexer assignments, so a repeated key would silently replace
    /// the earlier entry instead of failing at startup; check that a code is absent before adding
    /// it. Each entry gives the domain, a second label, the event type used for grouping, the
    /// nature that picks its list in BuildNormalizedView, the severity, and optionally the
    /// comma-separated text that GetSiaRestoreCodes splits, a RelatedAlarm and an IsVerifiedAlarm
    /// flag. That text is not trimmed, so codes in it must be written without spaces.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AlarmCodeEntry> Sia =
        new Dictionary<string, AlarmCodeEntry>(StringComparer.OrdinalIgnoreCase)
        {
            // === A — primary alerts ===
            ["AA"] = new(EventDomain.Intrusion, "Detection", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High, "AR"),
            ["AB"] = new(EventDomain.Panic, "Holdup", "AudiblePanic", EventNature.Alarm, EventSeverity.Critical),
            ["AN"] = new(EventDomain.System, "Sensor", "UnknownEvent", EventNature.Status, EventSeverity.Info),
            ["AR"] = new(EventDomain.System, "Power", "MainsRestored", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "AT"),
            ["AS"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium),
            ["AT"] = new(EventDomain.System, "Power", "MainsFailure", EventNature.Trouble, EventSeverity.Medium, "AR"),
            ["AU"] = new(EventDomain.Intrusion, "General", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High),

            // === B — intrusion ===
            ["BA"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High, "BH,BR,BC"),
            ["BB"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low),
            ["BC"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "BA"),
            ["BD"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low),
            ["BE"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium),
            ["BG"] = new(EventDomain.Intrusion, "Interior", "BurglaryVerified", EventNature.Alarm, EventSeverity.Medium, IsVerifiedAlarm: true),
            ["BH"] = new(EventDomain.Intrusion, "Perimeter", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "BA"),
            ["BJ"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "BA"),
            ["BM"] = new(EventDomain.Intrusion, "Interior", "BurglaryVerified", EventNature.Alarm, EventSeverity.High, IsVerifiedAlarm: true),
            ["BR"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "BA"),
            ["BS"] = new(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["BT"] = new(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["BU"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Status, EventSeverity.Info),
            ["BV"] = new(EventDomain.Intrusion, "Interior", "BurglaryVerified", EventNature.Alarm, EventSeverity.High, IsVerifiedAlarm: true),
            ["BX"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Test, EventSeverity.Info),
            ["BZ"] = new(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Trouble, EventSeverity.Low),

            // === C — access control ===
            ["CA"] = new(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Alarm, EventSeverity.Medium, "CR"),
            ["CB"] = new(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Low),
            ["CC"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Restore, EventSeverity.Info),
            ["CD"] = new(EventDomain.AccessControl, "Door", "DoorForcedOpen", EventNature.Alarm, EventSeverity.High, "CR"),
            ["CE"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Status, EventSeverity.Info),
            ["CF"] = new(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Trouble, EventSeverity.Medium),
            ["CG"] = new(EventDomain.AccessControl, "Door", "DoorHeldOpen", EventNature.Alarm, EventSeverity.Medium, "CR"),
            ["CH"] = new(EventDomain.AccessControl, "Door", "DoorHeldOpen", EventNature.Alarm, EventSeverity.Medium, "CR"),
            ["CI"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High),
            ["CJ"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Restore, EventSeverity.Info),
            ["CK"] = new(EventDomain.Fire, "Door", "DoorHeldOpen", EventNature.Alarm, EventSeverity.High),
            ["CL"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Status, EventSeverity.Info),
            ["CM"] = new(EventDomain.Video, "Camera", "CameraTamper", EventNature.Alarm, EventSeverity.High),
            ["CN"] = new(EventDomain.Environmental, "Air", "CODetected", EventNature.Alarm, EventSeverity.Critical),
            ["CO"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Status, EventSeverity.Info),
            ["CQ"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical),
            ["CR"] = new(EventDomain.AccessControl, "Door", "ValidAccess", EventNature.Restore, EventSeverity.Info),
            ["CT"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Alarm, EventSeverity.Medium),

            // === D — duress ===
            ["DA"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical, "DR"),
            ["DB"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Bypass, EventSeverity.Low),
            ["DG"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical),
            ["DH"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical, "DR"),
            ["DJ"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "DA"),
            ["DR"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "DA"),
            ["DS"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Trouble, EventSeverity.Medium),
            ["DT"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Trouble, EventSeverity.Medium),
            ["DU"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Status, EventSeverity.Info),
            ["DX"] = new(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Test, EventSeverity.Info),

            // === E — environmental ===
            ["EA"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Medium, "ER"),
            ["EB"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Bypass, EventSeverity.Low),
            ["EH"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Alarm, EventSeverity.High, "ER"),
            ["EJ"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "EA"),
            ["ER"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "EA"),
            ["ES"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Trouble, EventSeverity.Medium),
            ["ET"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Trouble, EventSeverity.Medium),
            ["EU"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Status, EventSeverity.Info),
            ["EX"] = new(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Test, EventSeverity.Info),

            // === F — fire ===
            ["FA"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.Critical, "FR,FJ"),
            ["FB"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Bypass, EventSeverity.Low),
            ["FC"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "FA"),
            ["FG"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.High),
            ["FH"] = new(EventDomain.Fire, "Detection", "HeatDetected", EventNature.Alarm, EventSeverity.Critical, "FR"),
            ["FJ"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "FA"),
            ["FK"] = new(EventDomain.Fire, "Detection", "SmokeDetected", EventNature.Alarm, EventSeverity.Critical, "FR"),
            ["FL"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "FA"),
            ["FM"] = new(EventDomain.Fire, "Detection", "FireVerified", EventNature.Alarm, EventSeverity.Critical, IsVerifiedAlarm: true),
            ["FQ"] = new(EventDomain.Fire, "Suppression", "SprinklerActivated", EventNature.Alarm, EventSeverity.High),
            ["FR"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "FA"),
            ["FS"] = new(EventDomain.Fire, "Supervision", "FireAlarm", EventNature.Trouble, EventSeverity.Medium),
            ["FT"] = new(EventDomain.Fire, "Detection", "ZoneFault", EventNature.Trouble, EventSeverity.High),
            ["FU"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Status, EventSeverity.Info),
            ["FV"] = new(EventDomain.Fire, "Detection", "FireVerified", EventNature.Alarm, EventSeverity.Critical, IsVerifiedAlarm: true),
            ["FX"] = new(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Test, EventSeverity.Info),
            ["FZ"] = new(EventDomain.Fire, "Detection", "ZoneFault", EventNature.Trouble, EventSeverity.Low),

            // === G — gas ===
            ["GA"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Alarm, EventSeverity.Critical, "GR,GJ"),
            ["GB"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Bypass, EventSeverity.Low),
            ["GH"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Alarm, EventSeverity.Critical, "GR"),
            ["GJ"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "GA"),
            ["GR"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "GA"),
            ["GS"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Trouble, EventSeverity.Medium),
            ["GT"] = new(EventDomain.Environmental, "Air", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["GU"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Status, EventSeverity.Info),
            ["GX"] = new(EventDomain.Environmental, "Air", "GasDetected", EventNature.Test, EventSeverity.Info),
            ["GZ"] = new(EventDomain.Environmental, "Air", "ZoneFault", EventNature.Trouble, EventSeverity.Low),

            // === H — hold-up / silent panic ===
            ["HA"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Alarm, EventSeverity.Critical, "HR,HJ"),
            ["HB"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Bypass, EventSeverity.Low),
            ["HH"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Alarm, EventSeverity.Critical, "HR"),
            ["HJ"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "HA"),
            ["HR"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "HA"),
            ["HS"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Trouble, EventSeverity.Medium),
            ["HT"] = new(EventDomain.Panic, "Holdup", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["HU"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Status, EventSeverity.Info),
            ["HV"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Alarm, EventSeverity.High, IsVerifiedAlarm: true),
            ["HX"] = new(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Test, EventSeverity.Info),
            ["HZ"] = new(EventDomain.Panic, "Holdup", "ZoneFault", EventNature.Trouble, EventSeverity.Low),

            // === I — interior motion ===
            ["IA"] = new(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Alarm, EventSeverity.High, "IR"),
            ["IB"] = new(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Bypass, EventSeverity.Low),
            ["IH"] = new(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Alarm, EventSeverity.High, "IR"),
            ["IJ"] = new(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "IA"),
            ["IR"] = new(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "IA"),

            // === J — user code tampers ===
            ["JA"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium, "JR"),
            ["JH"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.High, "JR"),
            ["JR"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "JA"),
            ["JT"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Trouble, EventSeverity.Medium),

            // === K — keypad ===
            ["KA"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Alarm, EventSeverity.High, "KR"),
            ["KB"] = new(EventDomain.AccessControl, "Credential", "AccessDenied", EventNature.Bypass, EventSeverity.Low),
            ["KC"] = new(EventDomain.AccessControl, "Credential", "ValidAccess", EventNature.Restore, EventSeverity.Info),
            ["KH"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Alarm, EventSeverity.High, "KR"),
            ["KJ"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "KA"),
            ["KR"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "KA"),
            ["KS"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Trouble, EventSeverity.Medium),
            ["KT"] = new(EventDomain.System, "Tamper", "PanelTamper", EventNature.Trouble, EventSeverity.Medium),
            ["KU"] = new(EventDomain.AccessControl, "Credential", "AccessDenied", EventNature.Status, EventSeverity.Info),

            // === L — zone/line ===
            ["LA"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High, "LR"),
            ["LB"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low),
            ["LH"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High, "LR"),
            ["LJ"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "LA"),
            ["LR"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "LA"),
            ["LS"] = new(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["LT"] = new(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["LU"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Status, EventSeverity.Info),
            ["LX"] = new(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Test, EventSeverity.Info),

            // === M — medical ===
            ["MA"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Alarm, EventSeverity.Critical, "MR,MJ"),
            ["MB"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Bypass, EventSeverity.Low),
            ["MH"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Alarm, EventSeverity.Critical, "MR"),
            ["MJ"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "MA"),
            ["MR"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "MA"),
            ["MS"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Trouble, EventSeverity.Medium),
            ["MT"] = new(EventDomain.Medical, "Emergency", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["MU"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Status, EventSeverity.Info),
            ["MX"] = new(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Test, EventSeverity.Info),

            // === N — non-fire sensor fault ===
            ["NA"] = new(EventDomain.System, "Sensor", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Medium, "NR"),
            ["NB"] = new(EventDomain.System, "Sensor", "ThresholdExceeded", EventNature.Bypass, EventSeverity.Low),
            ["NH"] = new(EventDomain.System, "Sensor", "ThresholdExceeded", EventNature.Alarm, EventSeverity.High, "NR"),
            ["NJ"] = new(EventDomain.System, "Sensor", "ThresholdExceeded", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "NA"),
            ["NR"] = new(EventDomain.System, "Sensor", "ThresholdExceeded", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "NA"),
            ["NT"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),

            // === O — open/close ===
            ["OA"] = new(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Status, EventSeverity.Low),
            ["OC"] = new(EventDomain.OpenClose, "Credential", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OG"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OH"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OI"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OJ"] = new(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info),
            ["OK"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OL"] = new(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Status, EventSeverity.Low),
            ["OP"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OR"] = new(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info),
            ["OS"] = new(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info),
            ["OT"] = new(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Trouble, EventSeverity.Low),
            ["OU"] = new(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.Status, EventSeverity.Info),

            // === P — emergency panic ===
            ["PA"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Alarm, EventSeverity.Critical, "PR,PJ"),
            ["PB"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Bypass, EventSeverity.Low),
            ["PH"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Alarm, EventSeverity.Critical, "PR"),
            ["PJ"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "PA"),
            ["PR"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "PA"),
            ["PS"] = new(EventDomain.Panic, "Emergency", "SilentPanic", EventNature.Alarm, EventSeverity.Critical, "PR"),
            ["PT"] = new(EventDomain.Panic, "Emergency", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["PU"] = new(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Status, EventSeverity.Info),

            // === Q — emergency generic ===
            ["QA"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Alarm, EventSeverity.High, "QR"),
            ["QB"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Bypass, EventSeverity.Low),
            ["QH"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Alarm, EventSeverity.High, "QR"),
            ["QJ"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "QA"),
            ["QR"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "QA"),
            ["QS"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["QT"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["QU"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Status, EventSeverity.Info),
            ["QY"] = new(EventDomain.System, "Emergency", "UnknownEvent", EventNature.Status, EventSeverity.Info),

            // === R — diagnostics ===
            ["RA"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info),
            ["RB"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Bypass, EventSeverity.Low),
            ["RN"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Command, EventSeverity.Info),
            ["RO"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Command, EventSeverity.Info),
            ["RR"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info),
            ["RS"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["RT"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["RX"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Info),
            ["RY"] = new(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info),

            // === S — supervision/self-test ===
            ["SA"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Alarm, EventSeverity.High, "SR"),
            ["SB"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Bypass, EventSeverity.Low),
            ["SR"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "SA"),
            ["SS"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Trouble, EventSeverity.Medium),
            ["ST"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Trouble, EventSeverity.Medium),
            ["SU"] = new(EventDomain.System, "Supervision", "SelfTestFail", EventNature.Status, EventSeverity.Info),

            // === T — system tamper ===
            ["TA"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium, "TR,TJ"),
            ["TB"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Bypass, EventSeverity.Low),
            ["TJ"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "TA"),
            ["TR"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "TA"),
            ["TS"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Trouble, EventSeverity.Medium),
            ["TT"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Trouble, EventSeverity.Medium),
            ["TU"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Status, EventSeverity.Info),
            ["TX"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Test, EventSeverity.Info),
            ["TZ"] = new(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Trouble, EventSeverity.Low),

            // === U — unable to report ===
            ["UA"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Alarm, EventSeverity.High, "UR"),
            ["UB"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Bypass, EventSeverity.Low),
            ["UH"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Alarm, EventSeverity.High, "UR"),
            ["UJ"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "UA"),
            ["UR"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "UA"),
            ["US"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["UT"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Trouble, EventSeverity.Medium),
            ["UU"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Status, EventSeverity.Info),
            ["UX"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Test, EventSeverity.Info),
            ["UZ"] = new(EventDomain.Unknown, "Unknown", "UnknownEvent", EventNature.Trouble, EventSeverity.Low),

            // === V — video ===
            ["VI"] = new(EventDomain.Video, "Camera", "CameraTamper", EventNature.Alarm, EventSeverity.High, "VR"),
            ["VL"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Trouble, EventSeverity.High, "VR"),
            ["VM"] = new(EventDomain.Video, "Analytics", "MotionDetected", EventNature.Alarm, EventSeverity.Medium, "VR"),
            ["VR"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "VL"),
            ["VS"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Trouble, EventSeverity.Medium),
            ["VT"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Trouble, EventSeverity.Medium),
            ["VU"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Status, EventSeverity.Info),
            ["VX"] = new(EventDomain.Video, "Camera", "CameraOnline", EventNature.Test, EventSeverity.Info),
            ["VY"] = new(EventDomain.Video, "Analytics", "LineCross", EventNature.Alarm, EventSeverity.Medium, "VR"),
            ["VZ"] = new(EventDomain.Video, "Camera", "CameraTamper", EventNature.Trouble, EventSeverity.Low),

            // === W — water ===
            ["WA"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Alarm, EventSeverity.High, "WR,WJ"),
            ["WB"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Bypass, EventSeverity.Low),
            ["WH"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Alarm, EventSeverity.High, "WR"),
            ["WJ"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "WA"),
            ["WR"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "WA"),
            ["WS"] = new(EventDomain.Environmental, "Water", "WaterFlow", EventNature.Trouble, EventSeverity.Medium),
            ["WT"] = new(EventDomain.Environmental, "Water", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["WU"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Status, EventSeverity.Info),
            ["WX"] = new(EventDomain.Environmental, "Water", "FloodDetected", EventNature.Test, EventSeverity.Info),

            // === X — diagnostic ===
            ["XA"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High, "XR"),
            ["XB"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Bypass, EventSeverity.Low),
            ["XH"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High, "XR"),
            ["XJ"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "XA"),
            ["XR"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "XA"),
            ["XS"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Trouble, EventSeverity.Medium),
            ["XT"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Trouble, EventSeverity.Medium),
            ["XU"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Status, EventSeverity.Info),
            ["XX"] = new(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Test, EventSeverity.Info),
            ["XZ"] = new(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Trouble, EventSeverity.Low),

            // === Y — communication ===
            ["YA"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High, "YR"),
            ["YB"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Bypass, EventSeverity.Low),
            ["YC"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High, "YR"),
            ["YF"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High, "YR"),
            ["YG"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High),
            ["YH"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High, "YR"),
            ["YK"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High),
            ["YM"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High),
            ["YP"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.High),
            ["YR"] = new(EventDomain.System, "Communication", "CommRestored", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "YA"),
            ["YS"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.Medium),
            ["YT"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.Medium),
            ["YW"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.Medium),
            ["YX"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Test, EventSeverity.Info),
            ["YZ"] = new(EventDomain.System, "Communication", "CommFailure", EventNature.Trouble, EventSeverity.Low),

            // === Z — doors/zones ===
            ["ZA"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium, "ZR,ZJ"),
            ["ZB"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Bypass, EventSeverity.Low),
            ["ZH"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.High, "ZR"),
            ["ZJ"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "ZA"),
            ["ZR"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Restore, EventSeverity.Info, RelatedAlarm: "ZA"),
            ["ZS"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["ZT"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Trouble, EventSeverity.Medium),
            ["ZU"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Status, EventSeverity.Info),
            ["ZX"] = new(EventDomain.System, "Sensor", "ZoneFault", EventNature.Test, EventSeverity.Info),
        };

    /// <summary>
    /// Integer codes built with a collection initializer, which calls Add, so a duplicate number
    /// throws ArgumentException while the class initializes instead of overwriting as Sia would.
    /// Each entry uses the same positional layout as Sia. None sets restore codes or a
    /// RelatedAlarm, and only 139 sets IsVerifiedAlarm. Within this class ContactId is read only by
    /// BuildNormalizedView, where each code joins a single per-row list without regard to its
    /// nature.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, AlarmCodeEntry> ContactId = new System.Collections.Generic.Dictionary<int, AlarmCodeEntry>
            {
                { 100, new AlarmCodeEntry(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 101, new AlarmCodeEntry(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 102, new AlarmCodeEntry(EventDomain.Medical, "Emergency", "MedicalAlarm", EventNature.Alarm, EventSeverity.High) },
                { 110, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 111, new AlarmCodeEntry(EventDomain.Fire, "Detection", "SmokeDetected", EventNature.Alarm, EventSeverity.Critical) },
                { 112, new AlarmCodeEntry(EventDomain.Environmental, "Air", "CODetected", EventNature.Alarm, EventSeverity.Critical) },
                { 113, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "WaterFlow", EventNature.Alarm, EventSeverity.High) },
                { 114, new AlarmCodeEntry(EventDomain.Fire, "Detection", "HeatDetected", EventNature.Alarm, EventSeverity.Critical) },
                { 115, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 116, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.High) },
                { 117, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FlameDetected", EventNature.Alarm, EventSeverity.Critical) },
                { 118, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Alarm, EventSeverity.High) },
                { 120, new AlarmCodeEntry(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Alarm, EventSeverity.Critical) },
                { 121, new AlarmCodeEntry(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 122, new AlarmCodeEntry(EventDomain.Panic, "Silent", "SilentPanic", EventNature.Alarm, EventSeverity.Critical) },
                { 123, new AlarmCodeEntry(EventDomain.Panic, "Audible", "AudiblePanic", EventNature.Alarm, EventSeverity.Critical) },
                { 124, new AlarmCodeEntry(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 125, new AlarmCodeEntry(EventDomain.Panic, "Holdup", "DuressAlarm", EventNature.Alarm, EventSeverity.Critical) },
                { 130, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 131, new AlarmCodeEntry(EventDomain.Intrusion, "Perimeter", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 132, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "MotionDetected", EventNature.Alarm, EventSeverity.High) },
                { 133, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 134, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 135, new AlarmCodeEntry(EventDomain.Intrusion, "DayNight", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 136, new AlarmCodeEntry(EventDomain.Intrusion, "Perimeter", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 137, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 138, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 139, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryVerified", EventNature.Alarm, EventSeverity.High, IsVerifiedAlarm: true) },
                { 140, new AlarmCodeEntry(EventDomain.Intrusion, "General", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 141, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 142, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 143, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 144, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 145, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 146, new AlarmCodeEntry(EventDomain.Intrusion, "Silent", "BurglaryAlarm", EventNature.Alarm, EventSeverity.High) },
                { 147, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 150, new AlarmCodeEntry(EventDomain.System, "General", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Medium) },
                { 151, new AlarmCodeEntry(EventDomain.Environmental, "Air", "GasDetected", EventNature.Alarm, EventSeverity.High) },
                { 152, new AlarmCodeEntry(EventDomain.Environmental, "Temperature", "HighTemp", EventNature.Alarm, EventSeverity.Medium) },
                { 153, new AlarmCodeEntry(EventDomain.Environmental, "Temperature", "LowTemp", EventNature.Alarm, EventSeverity.Medium) },
                { 154, new AlarmCodeEntry(EventDomain.Environmental, "Water", "WaterLeak", EventNature.Alarm, EventSeverity.Medium) },
                { 155, new AlarmCodeEntry(EventDomain.Intrusion, "Perimeter", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 156, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 157, new AlarmCodeEntry(EventDomain.Environmental, "General", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Low) },
                { 158, new AlarmCodeEntry(EventDomain.Environmental, "Temperature", "HighTemp", EventNature.Alarm, EventSeverity.Medium) },
                { 159, new AlarmCodeEntry(EventDomain.Environmental, "Temperature", "LowTemp", EventNature.Alarm, EventSeverity.Medium) },
                { 161, new AlarmCodeEntry(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Medium) },
                { 162, new AlarmCodeEntry(EventDomain.Environmental, "Air", "CODetected", EventNature.Alarm, EventSeverity.Critical) },
                { 163, new AlarmCodeEntry(EventDomain.Environmental, "General", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Low) },
                { 168, new AlarmCodeEntry(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Low) },
                { 169, new AlarmCodeEntry(EventDomain.Environmental, "Air", "ThresholdExceeded", EventNature.Alarm, EventSeverity.Low) },
                { 200, new AlarmCodeEntry(EventDomain.Fire, "Supervision", "FireAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 201, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "WaterFlow", EventNature.Alarm, EventSeverity.Medium) },
                { 202, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "FireAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 203, new AlarmCodeEntry(EventDomain.Fire, "Supervision", "FireAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 204, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "WaterFlow", EventNature.Alarm, EventSeverity.Medium) },
                { 205, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "SprinklerActivated", EventNature.Alarm, EventSeverity.Medium) },
                { 206, new AlarmCodeEntry(EventDomain.Fire, "Suppression", "ZoneFault", EventNature.Alarm, EventSeverity.High) },
                { 300, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 301, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.Medium) },
                { 302, new AlarmCodeEntry(EventDomain.System, "Battery", "LowBattery", EventNature.Alarm, EventSeverity.Medium) },
                { 303, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 304, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 305, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Low) },
                { 306, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Alarm, EventSeverity.Low) },
                { 307, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 308, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 309, new AlarmCodeEntry(EventDomain.System, "Battery", "LowBattery", EventNature.Alarm, EventSeverity.Medium) },
                { 310, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.High) },
                { 311, new AlarmCodeEntry(EventDomain.System, "Battery", "LowBattery", EventNature.Alarm, EventSeverity.High) },
                { 312, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.High) },
                { 313, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Low) },
                { 314, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.High) },
                { 315, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 316, new AlarmCodeEntry(EventDomain.System, "Tamper", "PanelTamper", EventNature.Alarm, EventSeverity.High) },
                { 317, new AlarmCodeEntry(EventDomain.System, "Tamper", "PanelTamper", EventNature.Alarm, EventSeverity.High) },
                { 320, new AlarmCodeEntry(EventDomain.System, "Audible", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 321, new AlarmCodeEntry(EventDomain.System, "Audible", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 322, new AlarmCodeEntry(EventDomain.System, "Audible", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 330, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 331, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 332, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 333, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 334, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 335, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Low) },
                { 336, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Low) },
                { 341, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.Medium) },
                { 342, new AlarmCodeEntry(EventDomain.System, "Battery", "LowBattery", EventNature.Alarm, EventSeverity.Medium) },
                { 343, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Low) },
                { 344, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 345, new AlarmCodeEntry(EventDomain.System, "Power", "MainsFailure", EventNature.Alarm, EventSeverity.Medium) },
                { 346, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 347, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 348, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 349, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 350, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 351, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 352, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 353, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 354, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 355, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 356, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 357, new AlarmCodeEntry(EventDomain.System, "Communication", "CommFailure", EventNature.Alarm, EventSeverity.High) },
                { 370, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 371, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 372, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 373, new AlarmCodeEntry(EventDomain.Fire, "Detection", "ZoneFault", EventNature.Alarm, EventSeverity.High) },
                { 374, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 375, new AlarmCodeEntry(EventDomain.Panic, "Emergency", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 376, new AlarmCodeEntry(EventDomain.Panic, "Holdup", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 377, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 378, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 380, new AlarmCodeEntry(EventDomain.System, "Sensor", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 381, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 382, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 383, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 384, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Alarm, EventSeverity.Medium) },
                { 385, new AlarmCodeEntry(EventDomain.System, "Battery", "LowBattery", EventNature.Alarm, EventSeverity.Low) },
                { 386, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 387, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 388, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 389, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 390, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.High) },
                { 391, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 392, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 393, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ZoneFault", EventNature.Alarm, EventSeverity.Low) },
                { 394, new AlarmCodeEntry(EventDomain.Environmental, "Air", "CODetected", EventNature.Alarm, EventSeverity.Medium) },
                { 400, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 401, new AlarmCodeEntry(EventDomain.OpenClose, "Credential", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info) },
                { 402, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 403, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 404, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Status, EventSeverity.Low) },
                { 405, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedStay", EventNature.OpenClose, EventSeverity.Info) },
                { 406, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Restore, EventSeverity.Info) },
                { 407, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 408, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 409, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 411, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 412, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 413, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Low) },
                { 414, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 415, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 416, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 421, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "AccessDenied", EventNature.Alarm, EventSeverity.Medium) },
                { 422, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "ValidAccess", EventNature.Status, EventSeverity.Info) },
                { 423, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "DoorForcedOpen", EventNature.Alarm, EventSeverity.High) },
                { 424, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "RequestToExit", EventNature.Alarm, EventSeverity.Medium) },
                { 425, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "RequestToExit", EventNature.Status, EventSeverity.Info) },
                { 426, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "DoorHeldOpen", EventNature.Alarm, EventSeverity.Medium) },
                { 427, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "DoorHeldOpen", EventNature.Alarm, EventSeverity.Medium) },
                { 428, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "RequestToExit", EventNature.Alarm, EventSeverity.Medium) },
                { 429, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 430, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 431, new AlarmCodeEntry(EventDomain.AccessControl, "Lockdown", "UnknownEvent", EventNature.Status, EventSeverity.Medium) },
                { 432, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "DoorForcedOpen", EventNature.Alarm, EventSeverity.High) },
                { 433, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "RequestToExit", EventNature.Status, EventSeverity.Info) },
                { 434, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "DoorForcedOpen", EventNature.Status, EventSeverity.Info) },
                { 435, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "ValidAccess", EventNature.Status, EventSeverity.Info) },
                { 436, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "AccessDenied", EventNature.Alarm, EventSeverity.Medium) },
                { 441, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedStay", EventNature.OpenClose, EventSeverity.Info) },
                { 442, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedStay", EventNature.OpenClose, EventSeverity.Info) },
                { 443, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Low) },
                { 450, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Low) },
                { 451, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Low) },
                { 452, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Low) },
                { 453, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "FailToClose", EventNature.Alarm, EventSeverity.Medium) },
                { 454, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "FailToClose", EventNature.Alarm, EventSeverity.Medium) },
                { 455, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Alarm, EventSeverity.Medium) },
                { 456, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedStay", EventNature.OpenClose, EventSeverity.Low) },
                { 457, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Alarm, EventSeverity.Medium) },
                { 458, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info) },
                { 459, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "ArmedAway", EventNature.OpenClose, EventSeverity.Info) },
                { 461, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "AccessDenied", EventNature.Alarm, EventSeverity.Low) },
                { 462, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "ValidAccess", EventNature.Status, EventSeverity.Info) },
                { 463, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "DisarmedByUser", EventNature.OpenClose, EventSeverity.Info) },
                { 464, new AlarmCodeEntry(EventDomain.OpenClose, "DayNight", "LateToArm", EventNature.Status, EventSeverity.Info) },
                { 465, new AlarmCodeEntry(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Restore, EventSeverity.Info) },
                { 466, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 501, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Medium) },
                { 502, new AlarmCodeEntry(EventDomain.System, "Audible", "ZoneFault", EventNature.Bypass, EventSeverity.Low) },
                { 503, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Low) },
                { 504, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Alarm, EventSeverity.Medium) },
                { 505, new AlarmCodeEntry(EventDomain.System, "Tamper", "ZoneTamper", EventNature.Bypass, EventSeverity.Low) },
                { 506, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 507, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Low) },
                { 508, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 509, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 510, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 511, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 512, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 513, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 514, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Low) },
                { 515, new AlarmCodeEntry(EventDomain.AccessControl, "Door", "AccessDenied", EventNature.Bypass, EventSeverity.Low) },
                { 516, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Bypass, EventSeverity.Low) },
                { 520, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 521, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Low) },
                { 522, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Low) },
                { 523, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Medium) },
                { 524, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 525, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Low) },
                { 526, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 527, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 528, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 529, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 530, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 531, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 532, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 533, new AlarmCodeEntry(EventDomain.System, "Supervision", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 534, new AlarmCodeEntry(EventDomain.Panic, "Holdup", "SilentPanic", EventNature.Test, EventSeverity.Info) },
                { 601, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Info) },
                { 602, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Info) },
                { 603, new AlarmCodeEntry(EventDomain.System, "Communication", "UnknownEvent", EventNature.Test, EventSeverity.Info) },
                { 604, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Test, EventSeverity.Info) },
                { 605, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 606, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 607, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Info) },
                { 608, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "SelfTestFail", EventNature.Test, EventSeverity.Medium) },
                { 609, new AlarmCodeEntry(EventDomain.Video, "Camera", "CameraOnline", EventNature.Test, EventSeverity.Info) },
                { 611, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Info) },
                { 612, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Test, EventSeverity.Low) },
                { 613, new AlarmCodeEntry(EventDomain.Intrusion, "Interior", "BurglaryAlarm", EventNature.Test, EventSeverity.Info) },
                { 614, new AlarmCodeEntry(EventDomain.Fire, "Detection", "FireAlarm", EventNature.Test, EventSeverity.Info) },
                { 615, new AlarmCodeEntry(EventDomain.Panic, "Emergency", "AudiblePanic", EventNature.Test, EventSeverity.Info) },
                { 616, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 621, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 622, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Low) },
                { 623, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Low) },
                { 624, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Medium) },
                { 625, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 626, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Low) },
                { 627, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 628, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 631, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 632, new AlarmCodeEntry(EventDomain.AccessControl, "Credential", "ScheduleChanged", EventNature.Status, EventSeverity.Info) },
                { 641, new AlarmCodeEntry(EventDomain.System, "Supervision", "ZoneFault", EventNature.Alarm, EventSeverity.Medium) },
                { 642, new AlarmCodeEntry(EventDomain.System, "Supervision", "UnknownEvent", EventNature.Status, EventSeverity.Info) },
                { 654, new AlarmCodeEntry(EventDomain.System, "Diagnostic", "UnknownEvent", EventNature.Status, EventSeverity.Info) }
            };

    /// <summary>
    /// Computed once during type initialization and then shared by every reader; it reflects the
    /// two tables as they stood at that moment. It must stay declared after Sia and ContactId,
    /// because static field initializers run in textual order. Above them, BuildNormalizedView
    /// would see a null table and the whole class would fail to initialize.
    /// </summary>
    public static readonly IReadOnlyList<NormalizedRow> NormalizedView = BuildNormalizedView();
}
