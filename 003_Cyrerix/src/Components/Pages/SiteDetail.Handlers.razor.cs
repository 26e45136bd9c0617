/*
 * Handles the loading, sorting, live refresh and edit dialogs of the SiteDetail page. Loads go
 * through the shared `sections` helper as named sections. Each section gets a loader, a callback
 * that stores the result in a page field and, for some, a callback that sets a loaded flag.
 * Opening the Events or Alarm Panels tab loads its data the first time. Sensor and arming
 * notifications mark what is stale and ask `_live` for a refresh. RefreshLive then calls
 * `sections.Begin` before starting its sections and reloads only the views that need it. Site,
 * zone, alarm panel and sensor dialogs share the page's `site`, `zones` and form fields, and
 * camera playback steps through `_playbackImages` by hand or with a timer.
 */
using System.Text.Json;
using Microsoft.JSInterop;
using Cyrerix.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Authorization;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;

namespace Cyrerix.Components.Pages;

public partial class SiteDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Fetches rules and incidents as one section, so both lists are applied together and
    /// `rulesLoaded` is set by the third callback.
    /// </summary>
    private Task LoadRulesAndIncidents()
    {
        return sections.Section(
            "rules+incidents",
            async () =>
            {
                // The rules task is started without awaiting, so it runs at the same time as the
                // incidents query and is awaited afterwards.
                var rulesT = DataService.GetTenantRulesAsync(tenantId, Id);
                var inc = await DataService.GetSiteIncidentsAsync(Id, 100);
                return (await rulesT, inc);
            },
            v =>
            {
                rules = v.Item1; incidents = v.Item2;
                // Worked example: with 3 loaded incidents of which 1 is read, the count is 2.
                // SwitchTab reads this count to decide whether to mark incidents read.
                unreadIncidentCount = incidents.Count(x => !x.IsRead);
            },
            () => rulesLoaded = true);
    }

    private async Task LoadAlarmPanels()
    {
        await sections.Section(
            "alarm-panels",
            () => DataService.GetAlarmPanelsAsync(tenantId, Id),
            p => sitePanels = p,
            () => sitePanelsLoaded = true);
    }

    private async Task SwitchTab(string tab)
    {
        // The tab is set before any await, so the view switches before its data arrives.
        activeTab = tab;

        // Marking read is skipped when nothing is unread, so repeat visits cause no write. The
        // reload afterwards brings the unread count down to zero.
        if (tab == "Incidents" && unreadIncidentCount > 0)
        {
            await DataService.MarkIncidentsReadAsync(Id);
            await LoadRulesAndIncidents();
        }

        // Events and alarm panels load lazily, only the first time their tab is opened.
        if (tab == "Events" && !siteEvents.Loaded)
            await LoadSiteEvents();

        if (tab == "Alarm Panels" && !sitePanelsLoaded)
            await LoadAlarmPanels();
    }

    /// <summary>
    /// True only when the newest events are on screen: loaded, scrolled to the top, and sorted by
    /// Timestamp descending. Sorting Timestamp ascending makes it false, which stops live refreshes
    /// of the list.
    /// </summary>
    private bool SiteEventsLive => siteEvents.Loaded && siteEvents.AtTop && eventSortColumn == "Timestamp" && !eventSortAscending;

    private async Task LoadSiteEvents(bool showSpinner = true)
    {
        // These values are copied into locals so the slice loader keeps the ids and sort that were
        // current at reset, even if the user changes the sort while later slices are still
        // loading.
        var tid = tenantId; var siteId = Id;
        var column = eventSortColumn; var ascending = eventSortAscending;
        var reset = siteEvents.ResetAsync(1,
            (skip, take) => DataService.GetNormalizedEventsSliceAsync(
                tid, skip, take, column, ascending,
                siteId: siteId),
            showSpinner);
        // The list reset and the total count run together under the sections helper.
        await sections.WhenAll(new[] { reset, CountSiteEvents() });
    }

    private Task CountSiteEvents()
    {
        var tid = tenantId; var siteId = Id;
        return sections.Section("events-count",
            () => DataService.CountNormalizedEventsAsync(tid, siteId: siteId),
            n => siteEvents.TotalCount = n);
    }

    private async Task SortEventsBy(string column)
    {
        // Clicking the current column flips its direction. A new column starts descending for
        // Timestamp (newest first) and ascending for every other column, e.g. clicking Severity
        // gives ascending and clicking it again gives descending.
        if (eventSortColumn == column)
            eventSortAscending = !eventSortAscending;
        else
        {
            eventSortColumn = column;
            eventSortAscending = column != "Timestamp";
        }

        // Reloads without the spinner so a re-sort doesn't blank the table.
        await LoadSiteEvents(showSpinner: false);
    }

    /// <summary>
    /// Status sorts by the text "Enabled"/"Disabled"; any unrecognised column falls back to Name.
    /// </summary>
    private List<Rule> SortedRules() => ruleSort.Column switch
    {
        "Status" => ruleSort.Apply(rules, r => r.IsEnabled ? "Enabled" : "Disabled"),
        _ => ruleSort.Apply(rules, r => r.Name)
    };

    private List<(Zone zone, int depth)> SortedZones()
    {
        // Only the Zone column keeps the parent/child tree, with real depths from Flatten.
        if (zoneSort.Column == "Zone")
            return ZoneService.Flatten(zones, !zoneSort.Ascending); // tree order, flipped

        // Every column other than Zone sorts this name-ordered copy, which ignores case.
        var alpha = zones.OrderBy(z => z.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Parent lookup: Inside shows "" when the parent isn't one of this
        // site's zones.
        var parentName = zones.ToDictionary(z => z.Id, z => z.Name);

        // For Inside, the second selector is true for zones whose parent is unset or not among
        // this site's zones. Sensors counts this site's sensors with a matching ZoneId. Any other
        // column sorts by the number of parsed boundary points.
        var sorted = zoneSort.Column switch
        {
            "Inside" => zoneSort.Apply(alpha,
                z => z.ParentZoneId is int pid && parentName.TryGetValue(pid, out var n) ? n : "",
                z => z.ParentZoneId is not int pid || !parentName.ContainsKey(pid)),
            "Sensors" => zoneSort.Apply(alpha,
                z => site.Sensors.Count(s => s.ZoneId == z.Id)),
            _ => zoneSort.Apply(alpha, z => ZoneService.ParseBoundary(z.BoundaryJson).Count),
        };

        // Outside tree order the list is flat, so every zone gets depth 0.
        return sorted.Select(z => (z, 0)).ToList();
    }

    /// <summary>
    /// Status sorts by the enum's name text, LastSeen by its value, and Zones by how many zones a
    /// panel has; any other column sorts by Name.
    /// </summary>
    private List<AlarmPanel> SortedPanels() => panelSort.Column switch
    {
        "AccountCode" => panelSort.Apply(sitePanels, p => p.AccountCode),
        "Status" => panelSort.Apply(sitePanels, p => p.Status.ToString()),
        "LastSeen" => panelSort.Apply(sitePanels, p => p.LastSeen),
        "Zones" => panelSort.Apply(sitePanels, p => p.Zones.Count),
        _ => panelSort.Apply(sitePanels, p => p.Name)
    };

    /// <summary>
    /// Rebuilt on every read. The site name is "" until `site` has loaded.
    /// </summary>
    private List<IncidentListEntry> IncidentEntries =>
        incidents.Select(i => IncidentListEntry.From(i, site?.Name ?? "")).ToList();

    private Task HandleSensorUpdated(int tid, int sensorId)
    {
        // Updates from another tenant, or for a sensor that isn't on this site, are ignored, and
        // so are all updates while `site` is still null.
        if (tid != tenantId || site?.Sensors.Any(s => s.Id == sensorId) != true)
            return Task.CompletedTask;

        // Refresh the playback strip only when the sensor in view was
        // updated. The flag applies at the next live refresh.
        if (_playbackImages.FirstOrDefault()?.SensorId == sensorId)
            _playbackStale = true;

        // Coalesced — a busy sensor produces many of these.
        _live?.Request();

        // Nothing is awaited here; the refresh itself happens when `_live` runs it.
        return Task.CompletedTask;
    }

    private async Task HandleArmingChanged(int tid, int siteId)
    {
        // Only arming changes for this tenant and site are handled.
        if (tid != tenantId || siteId != Id) return;

        // Refresh the arming strip from the cache.
        var snap = await ArmingCacheSvc.ForTenantAsync(tenantId);
        // The snapshot is read outside the dispatcher. Only the assignment and re-render below run
        // through InvokeAsync.
        var profiles = snap.ForSite(Id).ToList();
        await InvokeAsync(() =>
        {
            siteProfiles = profiles; // strip reads this directly in Razor

            StateHasChanged();
        });

        // The Events timeline carries the arming rows — coalesced, and only
        // when the visitor is actually looking at them.
        if (SiteEventsLive)
            _live?.Request();
    }

    private async Task RefreshLive()
    {
        // Begin is called before any section starts, since every load below goes through the same
        // helper.
        sections.Begin();
       
        var tasks = new List<Task>
        {
            sections.Section("site", () => DataService.GetSiteAsync(Id, tenantId),
                s => site = s),
            LoadRulesAndIncidents(),
        };

        // Background views: cheap samples on the server, only when stale - an
        // event/alarm burst must not re-run all of these queries per op.
        if (DateTime.UtcNow - _statsLoadedUtc >= StatsMaxAge) tasks.Add(LoadStats());
        // Stats and history reload only once their age reaches the max age. For example, with a
        // max age of 30 seconds, a refresh 10 seconds after the last load skips them.
        if (DateTime.UtcNow - _historyLoadedUtc >= HistoryMaxAge) tasks.Add(LoadHistory());
        // Events are refreshed only while the newest rows are on screen; scrolled or re-sorted
        // views are left alone.
        if (SiteEventsLive)
            tasks.AddRange([siteEvents.RefreshAsync(), CountSiteEvents()]);

        // Refresh the playback strip only when the camera in view was updated —
        // the flag is set by HandleSensorUpdated, so off-site events don't
        // refetch it.
        if (_playbackStale && _playbackImages.FirstOrDefault()?.SensorId is int playbackSensorId)
        {
            // The flag is cleared before the fetch starts, so a sensor update that arrives during
            // the fetch sets it again for the next refresh.
            _playbackStale = false;
            tasks.Add(sections.Section("playback",
                () => DataService.GetCameraImagesForSensorAsync(playbackSensorId),
                images =>
                {
                    // Stay on the newest unless the viewer is mid-history.
                    var wasOnNewest = _playbackIndex == _playbackImages.Count - 1;
                    _playbackImages = images;
                    // Worked example: with 5 images and index 4 (the newest), a fetch that returns
                    // 6 moves the index to 5. An index of 2 stays at 2.
                    if (wasOnNewest) _playbackIndex = _playbackImages.Count - 1;
                }));
        }

        await sections.WhenAll(tasks.ToArray());
    }

    private void ShowSiteEditModal()
    {
        // The fields are copies, so cancelling leaves `site` unchanged.
        if (!canEdit) return;
        editSiteName = site?.Name ?? "";
        editSiteDescription = site?.Description ?? "";
        showSiteValidation = false; siteEditError = null; showSiteEditModal = true;
    }

    private void CloseSiteEditModal()
    {
        showSiteEditModal = false; showSiteValidation = false; siteEditError = null;
    }

    private async Task SaveSiteEdit()
    {
        // The edit right is checked again on save, separately from the `canEdit` check that guards
        // opening the dialog.
        if (!await Access.RequireEditAsync("SiteDetail.SaveSiteEdit"))
            return;

        showSiteValidation = true; siteEditError = null;
        // Turning validation on shows the message; a blank or whitespace name stops here with
        // nothing saved.
        if (string.IsNullOrWhiteSpace(editSiteName)) return;
        try
        {
            site!.Name = editSiteName.Trim(); site.Description = editSiteDescription!.Trim();
            await DataService.UpdateSiteAsync(site);
            CloseSiteEditModal();
            UiErrors.Notify("Place saved");
            StateHasChanged();
        }
        catch (Exception ex) { siteEditError = $"Failed to save: {ex.Message}"; }
    }

    // Zone modals
    private void ShowZoneModal()
    {
        if (!canEdit) return;
        // A parent id of 0 means no parent; SaveZone turns it into null.
        zName = ""; zDescription = ""; zParentId = 0;
        showZoneValidation = false; zoneError = null; showZoneModal = true;
    }

    private void CloseZoneModal()
    {
        showZoneModal = false; showZoneValidation = false; zoneError = null;
    }

    private async Task SaveZone()
    {
        if (!await Access.RequireEditAsync("SiteDetail.SaveZone"))
            return;
        
        showZoneValidation = true; zoneError = null;
        if (string.IsNullOrWhiteSpace(zName)) return;
        try
        {
            await ZoneSvc.CreateZoneAsync(tenantId, Id, zName!, zParentId == 0 ? null : zParentId, zDescription!);
            // Zones are reloaded from the service so the new zone appears in both the tree and the
            // sorted views.
            zones = await ZoneSvc.GetZonesAsync(Id, tenantId);
            CloseZoneModal();
            UiErrors.Notify("Zone created");
        }
        catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException) { zoneError = ex.Message; }
    }

    // AlarmPanel modals
    private void ShowAddPanelModal()
    {
        if (!canEdit) return;
        editingPanel = null;
        pName = "";
        // A new panel starts with a generated account code, which the user can replace with
        // RegeneratePanelAccountCode.
        pAccountCode = GeneratePanelAccountCode();
        pDescription = "";
        showPanelValidation = false;
        panelError = null;
        showPanelModal = true;
    }

    private void ShowEditPanelModal(AlarmPanel panel)
    {
        if (!canEdit) return;
        editingPanel = panel;
        pName = panel.Name;
        pAccountCode = panel.AccountCode;
        pDescription = panel.Description ?? "";
        showPanelValidation = false;
        panelError = null;
        showPanelModal = true;
    }

    private void ClosePanelModal()
    {
        showPanelModal = false;
        editingPanel = null;
        panelError = null;
        showPanelValidation = false;
    }

    private static string GeneratePanelAccountCode() => SensorDataService.GenerateAccountCode();

    private void RegeneratePanelAccountCode() => pAccountCode = GeneratePanelAccountCode();

    private async Task SavePanel()
    {
        if (!await Access.RequireEditAsync("SiteDetail.SavePanel"))
            return;

        showPanelValidation = true;
        panelError = null;
        if (string.IsNullOrWhiteSpace(pName)) return;

        try
        {
            // A null `editingPanel` makes the comparison false, so the add dialog creates a new
            // panel.
            var isEdit = editingPanel?.Id > 0;
            if (isEdit)
            {
                editingPanel!.Name = pName!.Trim();
                // Codes are trimmed and upper-cased, e.g. " ab12 " is stored as "AB12"; the
                // duplicate message below uses the same form.
                editingPanel.AccountCode = pAccountCode!.Trim().ToUpperInvariant();
                editingPanel.Description = string.IsNullOrWhiteSpace(pDescription) ? null : pDescription.Trim();
                await DataService.UpdateAlarmPanelAsync(editingPanel);
            }
            else
            {
                var panel = new AlarmPanel
                {
                    Name = pName!.Trim(),
                    AccountCode = pAccountCode!.Trim().ToUpperInvariant(),
                    Description = string.IsNullOrWhiteSpace(pDescription) ? null : pDescription.Trim(),
                    SiteId = Id,
                    TenantId = tenantId,
                };
                await DataService.CreateAlarmPanelAsync(panel);
            }
            await LoadAlarmPanels();
            ClosePanelModal();
            UiErrors.Notify(isEdit ? "Panel saved" : "Panel created");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            panelError = ex.Message;
        }
        catch (Exception ex)
        {
            // A message containing "UNIQUE" is reported as a duplicate account code; any other
            // failure shows its raw message.
            panelError = ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? $"Account code '{pAccountCode!.Trim().ToUpperInvariant()}' is already in use. Use the regenerate button to get a new one."
                : $"Failed to save: {ex.Message}";
        }
    }

    private void ConfirmDeletePanel(AlarmPanel panel)
    {
        // This only records the target; DoDeletePanel performs the delete.
        deletePanelTarget = panel;
    }

    private async Task DoDeletePanel()
    {
        if (!await Access.RequireEditAsync("SiteDetail.DoDeletePanel"))
            return;
        
        if (deletePanelTarget == null) return;
        // The name is copied before the target is cleared, for the notification.
        var panelName = deletePanelTarget.Name;
        await DataService.DeleteAlarmPanelAsync(deletePanelTarget.Id);
        deletePanelTarget = null;
        await LoadAlarmPanels();
        UiErrors.Notify($"Panel {panelName} deleted");
    }

    // Camera playback
    private async Task OpenCameraPlayback(int sensorId)
    {
        // Any running playback timer is stopped before a different sensor's images replace the
        // strip.
        StopPlayback();
        _playbackDetections = null;

        // Restore the operator's overlay preference once per circuit.
        if (!_playbackPrefLoaded)
        {
            _playbackPrefLoaded = true;
            // The preference is loaded through JS only on the first open. A null result means
            // boxes are shown.
            _playbackShowBoxes = (await DetectionPrefs.LoadAsync(JS, Log)) ?? true;
        }

        _playbackImages = await DataService.GetCameraImagesForSensorAsync(sensorId);
        // Starts on the last image; an empty list gives index 0 through Math.Max.
        _playbackIndex = Math.Max(0, _playbackImages.Count - 1); // start on latest/newest
        StateHasChanged();
    }

    private void ClosePlayback()
    {
        StopPlayback();
        _playbackImages = [];
        _playbackDetections = null;
    }

    /// <summary>
    /// True when detections are loaded, or when the sensor of the shown images has DetectionJson.
    /// With an empty strip no sensor matches.
    /// </summary>
    private bool PlaybackHasDetection()
        => _playbackDetections is not null
           || site?.Sensors.FirstOrDefault(s => s.Id == _playbackImages.FirstOrDefault()?.SensorId)
                  ?.DetectionJson is not null;

    private async Task TogglePlaybackBoxesAsync()
    {
        _playbackShowBoxes = !_playbackShowBoxes;
        // Each toggle is saved at once, and the first open of the next session reads it back.
        await DetectionPrefs.SaveAsync(JS, Log, _playbackShowBoxes);
    }

    private void StopPlayback()
    {
        _isPlaying = false;
        _playTimer?.Dispose();
        _playTimer = null;
    }

    private void GoBack()
    {
        StopPlayback();
        // Stepping stops autoplay and clamps at both ends: GoBack holds at 0 and GoForward holds
        // at the last index.
        if (_playbackIndex > 0) _playbackIndex--;
    }

    private void GoForward()
    {
        StopPlayback();
        if (_playbackIndex < _playbackImages.Count - 1) _playbackIndex++;
    }

    private void TogglePlay()
    {
        // Pressing play while playing stops playback.
        if (_isPlaying) { StopPlayback(); return; }
        _isPlaying = true;
        // If at end, restart from beginning
        if (_playbackIndex >= _playbackImages.Count - 1 && _playbackImages.Count > 1)
            _playbackIndex = 0;
        // Ticks every 1500 ms, the first after 1500 ms. The callback runs off the render thread,
        // so index changes and re-renders go through InvokeAsync. Worked example: with 3 images at
        // index 2, play restarts at 0, moves to 1 and then 2, and the next tick stops the timer.
        _playTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(() =>
            {
                if (_playbackIndex < _playbackImages.Count - 1)
                {
                    _playbackIndex++; StateHasChanged();
                }
                else { StopPlayback(); StateHasChanged(); }
            });
        }, null, 1500, 1500);
    }

    // Sensor create/edit modal
    private string SHttpChoice { get => sHttp ? "http" : "mqtt"; set => sHttp = value == "http"; }

    private void ChooseHttpPreset(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // The profile is reset before the lookup, so an unknown preset leaves a blank profile. The
        // JSON round trip builds a separate copy, so editing the form doesn't change the preset.
        sHttpPreset = e.Value?.ToString() ?? "";
        sHttpProfile = new HttpOutputProfile();
        var preset = HttpOutputPresets.Find(sHttpPreset);
        if (preset is null) return;
        sHttpProfile = JsonSerializer.Deserialize<HttpOutputProfile>(
            JsonSerializer.Serialize(preset.Profile, RuleJson.Options), RuleJson.Options) ?? new();
        sHttpUrl = sHttpProfile.Url ?? "";
    }

    /// <summary>
    /// Output mode lists the catalog's output types. Otherwise it lists the chosen category's types
    /// minus outputs, which needs `sCategory` to be set (step 2).
    /// </summary>
    private IEnumerable<SensorType> ModalTypes => sOutputMode
        ? OutputCatalog.OutputTypes // white-listed
        : SensorMeta.GetTypesInCategory(sCategory!.Value).Where(t => !OutputCatalog.IsOutput(t));

    private void ShowSensorModal(Sensor? s, bool output = false)
    {
        if (!canEdit) return;
        editSensor = s;
        sName = s?.Name ?? "";
        sDescription = s?.Description ?? "";
        // A new sensor defaults to MomentaryRelay in output mode and to PirMotion otherwise.
        sType = s?.Type ?? (output ? SensorType.MomentaryRelay : SensorType.PirMotion);
        sMonitorUptime = s?.MonitorUptime ?? false;
        sUptimeThresholdMinutes = s?.UptimeThresholdMinutes ?? 5;
        sZoneId = s?.ZoneId ?? 0;
        showValidation = false;
        sensorError = null;

        sOutputMode = output || (s != null && OutputCatalog.IsOutput(s.Type));
        // HTTP delivery starts unticked, with empty fields.
        sHttp = false;
        sHttpUrl = "";
        sHttpPreset = "";
        sHttpProfile = new HttpOutputProfile();
        // Existing sensors and outputs skip the category picker by deriving the category from the
        // type; new input sensors start at step 1.
        if (s?.Id > 0 || sOutputMode)
        {
            sCategory = SensorMeta.GetCategory(sType);
            sModalStep = 2; // skip type picker for existing sensors
        }
        else
        {
            sCategory = null;
            sModalStep = 1;
        }
        showSensorModal = true;
    }

    private void SelectCategory(SensorCategory cat)
    {
        sCategory = cat;
        // Picks the category's first non-output type, or the enum default if every type in it is
        // an output.
        sType = SensorMeta.GetTypesInCategory(cat).FirstOrDefault(t => !OutputCatalog.IsOutput(t));
        sModalStep = 2;
    }

    private void CloseSensorModal()
    {
        showSensorModal = false;
        editSensor = null;
        showValidation = false;
        sensorError = null;
        // Resetting the step and category makes the next open start clean.
        sModalStep = 1;
        sCategory = null;
        sOutputMode = false;
    }
}
