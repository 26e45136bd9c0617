/*
 * Removes a tenant's site with everything hanging on it, and deletes a user account together with
 * any tenant it was the last member of. DeleteSiteAsync works inside one transaction: it unlinks
 * incidents, panel zones and panels, deletes sensors, zones and arming profiles, then removes the
 * site. Only after commit does it clear in-memory caches, stored images and clips.
 * DeleteAccountAsync calls DeleteSiteAsync for each site of such a tenant before removing
 * trackers, panels and the tenant row.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services {
	public partial class SensorDataService {
		public async Task DeleteSiteAsync(int id, int tenantId) {
			using var db = await _dbFactory.CreateDbContextAsync();
			// The tenant filter means an unknown id, or another tenant's site, returns quietly
			// with nothing changed.
			var site = await db.Sites.FirstOrDefaultAsync(s => s.Id == id && s.TenantId == tenantId);
			if (site is null) return;

			_bucketCache?.Forget(id);
			_countCache?.Forget(id);

			// Sensor ids and tokens are captured now because the rows are gone after the bulk
			// delete but are still needed for cache and file cleanup.
			var sensors = await db.Sensors
				.Where(s => s.SiteId == id)
				.Select(s => new { s.Id, s.Token })
				.ToListAsync();
			var sensorIds = sensors.Select(s => s.Id).ToList();

			await using var tx = await db.Database.BeginTransactionAsync();
			// Incidents and panel zones are unlinked rather than deleted, so incident history
			// outlives its site and sensors.
			await db.Incidents.Where(i => i.SiteId == id)
				.ExecuteUpdateAsync(s => s.SetProperty(i => i.SiteId, (int?)null));
			await db.Incidents.Where(i => i.SensorId != null && sensorIds.Contains(i.SensorId!.Value))
				.ExecuteUpdateAsync(s => s.SetProperty(i => i.SensorId, (int?)null));

			await db.AlarmPanelZones.Where(z => z.SensorId != null && sensorIds.Contains(z.SensorId!.Value))
				.ExecuteUpdateAsync(s => s.SetProperty(z => z.SensorId, (int?)null));
			await db.Sensors.Where(s => s.SiteId == id).ExecuteDeleteAsync();
			await db.AlarmPanels.Where(p => p.SiteId == id)
				.ExecuteUpdateAsync(s => s.SetProperty(p => p.SiteId, (int?)null));
			await db.Zones.Where(z => z.SiteId == id).ExecuteDeleteAsync();

			// Not executed here; it becomes a subquery in the next delete, which removes the
			// mapping rows before their profiles.
			var profileIds = db.ArmingProfiles.Where(p => p.SiteId == id).Select(p => p.Id);
			await db.ArmingProfileSensors.Where(m => profileIds.Contains(m.ProfileId)).ExecuteDeleteAsync();
			await db.ArmingProfiles.Where(p => p.SiteId == id).ExecuteDeleteAsync();

			db.Sites.Remove(site);
			await db.SaveChangesAsync();
			await tx.CommitAsync();

			if (_incidentUpdates is not null)
				await _incidentUpdates.NotifyAsync(tenantId);

			if (_arming is not null)
				await _arming.RefreshAsync(tenantId, new[] { id });

			// An image deletion failure is logged and the loop moves on to the next sensor.
			foreach (var s in sensors) {
				_sensorCache.Invalidate(s.Id);
				_tokenCache.Remove(s.Token);
				_latestSnapshots.Remove(s.Id);
				_latestDetections?.Remove(s.Id);
				try { _blobs.DeleteBySensorId(s.Id); }
				catch (Exception ex) { _log.LogWarning(ex, "Could not delete images of sensor {SensorId}", s.Id); }
				await DeleteClipsAsync(s.Id);
			}

			_log.LogInformation("Site {SiteId} deleted with {Count} sensor(s) by tenant {TenantId}", id, sensors.Count, tenantId);
		}

		/// <summary>
		/// Deletes the account. An organisation whose last member it was goes with it: its places
		/// as DeleteSiteAsync removes them (the model does not cascade from a place to its sensors),
		/// its people's trackers (the model only unlinks them from a person), its alarm panels, then
		/// the tenant row, which the model cascades to the rest.
		/// </summary>
		public async Task<IdentityResult> DeleteAccountAsync(ApplicationUser user, UserManager<ApplicationUser> userManager) {
			using var db = await _dbFactory.CreateDbContextAsync();
			// Finds the tenants where no other user is a member, before the user is deleted; if
			// deletion fails, nothing else is removed.
			var lastOf = await db.TenantUsers
				.Where(tu => tu.UserId == user.Id && !db.TenantUsers.Any(o => o.TenantId == tu.TenantId && o.UserId != user.Id))
				.Select(tu => tu.TenantId)
				.ToListAsync();
			var result = await userManager.DeleteAsync(user);
			if (!result.Succeeded) return result;

			foreach (var tenantId in lastOf) {
				// Each call opens its own context and transaction, so a tenant's cleanup commits
				// in several steps.
				foreach (var siteId in await db.Sites.Where(s => s.TenantId == tenantId).Select(s => s.Id).ToListAsync())
					await DeleteSiteAsync(siteId, tenantId);
				// Trackers are sensors attached to a person of this tenant, not to a site.
				var trackers = await db.Sensors.Where(s => s.Person!.TenantId == tenantId).Select(s => new { s.Id, s.Token }).ToListAsync();
				var trackerIds = trackers.Select(t => t.Id).ToList();
				await db.Incidents.Where(i => i.SensorId != null && trackerIds.Contains(i.SensorId!.Value))
					.ExecuteUpdateAsync(s => s.SetProperty(i => i.SensorId, (int?)null));
				await db.Sensors.Where(s => trackerIds.Contains(s.Id)).ExecuteDeleteAsync();
				foreach (var t in trackers) {
					_sensorCache.Invalidate(t.Id);
					_tokenCache.Remove(t.Token);
				}
				await db.AlarmPanels.Where(p => p.TenantId == tenantId).ExecuteDeleteAsync();
				await db.Tenants.Where(t => t.Id == tenantId).ExecuteDeleteAsync();
				await _ruleCache.ReloadTenantAsync(tenantId);
				_log.LogInformation("Tenant {TenantId} deleted with the account of its last member {UserId}", tenantId, user.Id);
			}
			return result;
		}
	}
}
