using LiteDB;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Shared;

/// <summary>
/// One page of the events list (sorted, newest side). Takes its rows from an
/// <see cref="IScrollingList"/> and asks the detection store for just the camera
/// images this page shows.
/// </summary>
public partial class EventsTable : ComponentBase, IDisposable
{
	/// <summary>The rows, in the order they should be shown.</summary>
	[Parameter, EditorRequired] public ScrollingList<NormalizedEvent> List { get; set; } = null!;
	[Parameter, EditorRequired] public int TenantId { get; set; }

	// The Source column goes when ShowSource is off.
	private int ColumnCount => ShowSource ? 8 : 7;

	/// <summary>Whether the sorted column goes up.</summary>
	[Parameter] public bool SortAscending { get; set; }

	/// <summary>
	/// Which column the list is sorted by, so that column shows its arrow
	/// wherever it's rendered. The rows themselves are already in order;
	/// this exists only so the header can say so.
	/// </summary>
	[Parameter, EditorRequired] public string SortColumn { get; set; } = "Timestamp";

	/// <summary>Raised with a column's name when its header is clicked.</summary>
	[Parameter, EditorRequired] public EventCallback<string> OnSort { get; set; }

	/// <summary>Whether the Source column is shown. Off for a one-subject table, where every row names that subject.</summary>
	[Parameter] public bool ShowSource { get; set; } = true;

	protected override void OnParametersSet() => LookUpDetections();

	// Per camera image id: the boxes the store has answered with.
	private readonly Dictionary<int, StoredDetections> _detections = new();
	// Image ids already asked about, so a moving page window doesn't ask again.
	private readonly HashSet<int> _askedImages = new();
	private readonly CancellationTokenSource _gone = new();

	/// <summary>
	/// Looks up the boxes the store holds for the given camera images, by image
	/// id. No ids asks nothing, and a failed lookup gives no boxes rather than
	/// failing the table.
	/// </summary>
	public static async Task<IReadOnlyDictionary<int, StoredDetections>> LoadDetectionsAsync(
		IDetectionStore store, IReadOnlyCollection<int> imageIds, int tenantId, ILogger log,
		CancellationToken cancel = default)
	{
		// An empty id set returns before touching the store or starting a task.
		if (imageIds.Count == 0) return NoDetections;
		// LiteDB doesn't return until the query is done, so keep it off the
		// page's thread.
		try
		{
			// Passing the token only stops the work from starting after cancellation; a query
			// already running completes and its result is then dropped by the caller.
			return await Task.Run(() => store.Get(imageIds, tenantId), cancel);
		}
		catch (ObjectDisposedException)
		{
			// The store was disposed while the lookup ran: no boxes.
			return NoDetections;
		}
		catch (Exception e) when (e is LiteException or IOException or InvalidOperationException)
		{
			// Logged, but the rows are still shown, just without their boxes.
			log.LogWarning(e, "Looking up the detections of an events list failed");
			return NoDetections;
		}
	}

	[Inject] private ILogger<EventsTable> Log { get; set; } = null!;
	[Inject] private UiErrors UiErrors { get; set; } = null!;
	[Inject] private IDetectionStore DetectionStore { get; set; } = null!;
	[Inject] private NavigationManager Nav { get; set; } = null!;
	[Inject] private SensorCache SensorCache { get; set; } = null!;
	[Inject] private TenantClock Clock { get; set; } = null!;
	private void LookUpDetections()
	{
		// Tenant 0 asks nothing; the lookup waits until a real tenant id arrives, and the ids held
		// now are asked about on the next parameter set after that.
		if (TenantId == 0) return;
		var held = List.Window.Items.Select(e => e.CameraImageId)
			.OfType<int>().ToHashSet();
		// A list refilled many times over keeps its asked set growing while
		// the held set doesn't. Past the size a full window asks about, trim
		// both back to what is held now.
		if (_askedImages.Count > 2 * held.Count + 100)
		{
			// Trimming keeps only ids still in the window, so a row that scrolls back in later is
			// asked about again rather than shown without boxes.
			_askedImages.IntersectWith(held);
			foreach (var id in _detections.Keys.Where(id => !held.Contains(id)).ToList())
				_detections.Remove(id);
		}
		// HashSet.Add returns false for an id already asked, so this both filters to new ids and
		// records them as asked in one pass; an id whose lookup failed is never retried while it
		// stays in the set.
		var ask = held.Where(_askedImages.Add).ToList();
		if (ask.Count > 0)
			_ = LoadDetectionsAsync(ask, TenantId);
	}

	private async Task LoadDetectionsAsync(List<int> imageIds, int tenantId)
	{
		try
		{
			var found = await LoadDetectionsAsync(DetectionStore, imageIds, tenantId, Log, _gone.Token);
			// An empty answer changes nothing on screen, so no render is queued; a cancelled token
			// means the component is disposed and must not be rendered.
			if (found.Count == 0 || _gone.IsCancellationRequested) return;
			// The lookup finishes off the renderer's context, so the dictionary is written and the
			// render queued through InvokeAsync, where rendering reads it.
			await InvokeAsync(() =>
			{
				foreach (var (id, stored) in found) _detections[id] = stored;
				StateHasChanged();
			});
		}
		// The component went away while the lookup ran. Nothing to show for.
		catch (OperationCanceledException) when (_gone.IsCancellationRequested) { }
		catch (Exception e)
		{
			// Anything the static overload doesn't swallow is reported instead of left unobserved
			// on the discarded task.
			UiErrors.Report(e, "EventsTable.detections");
		}
	}

	/// <summary>Stops the pending lookup's callback once the table is gone.</summary>
	public void Dispose() => _gone.Cancel();
	/// <summary>
	/// One shared empty answer for every no-boxes case; callers treat Count == 0 as nothing to
	/// merge.
	/// </summary>
	private static readonly IReadOnlyDictionary<int, StoredDetections> NoDetections = new Dictionary<int, StoredDetections>();

	// Only the sorted column carries aria-sort.
	private string? AriaSort(string col) => SortColumn != col ? null : SortAscending ? "ascending" : "descending";

	private MarkupString SortIcon(string column)
	{
		if (SortColumn != column)
			return new MarkupString("<i class=\"bi bi-chevron-expand sort-icon sort-icon-inactive\" aria-hidden=\"true\"></i>");
		var dir = SortAscending ? "bi-chevron-up" : "bi-chevron-down";
		return new MarkupString($"<i class=\"bi {dir} sort-icon\" aria-hidden=\"true\"></i>");
	}

	/// <summary>The type of the sensor an event comes from, if it comes from one.</summary>
	private SensorType? TypeOf(NormalizedEvent e) => e.SensorId is { } sid ? SensorCache.GetById(sid)?.Type : null;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<EternityScroll>(0);
		builder.AddComponentParameter(1, "List", List);
		builder.AddComponentParameter(2, "Label", "Event pages");
		builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderTable);
		builder.CloseComponent();
	}

	private void RenderTable(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "panel p-0 overflow-hidden");
		builder.OpenElement(2, "table");
		builder.AddAttribute(3, "class", "data-table responsive mb-0");

		builder.OpenElement(4, "thead");
		builder.OpenElement(5, "tr");
		RenderSortableHeader(builder, 6, "Timestamp", "Date / Time");
		RenderSortableHeader(builder, 7, "Severity", "Severity");
		RenderSortableHeader(builder, 8, "Domain", "Domain");
		builder.AddMarkupContent(9, "<th>Event Type</th>");
		builder.AddMarkupContent(10, "<th>Nature</th>");
		if (ShowSource)
			RenderSortableHeader(builder, 11, "Source", "Source");
		builder.AddMarkupContent(12, "<th>Value</th>");
		builder.AddMarkupContent(13, "<th><span class=\"visually-hidden\">Actions</span></th>");
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(14, "tbody");
		if (List.IsLoading)
		{
			// First load shows at most 10 placeholder rows even when the page size is larger.
			RenderSkeleton(builder, 15, Math.Min(List.PageSize, 10));
		}
		else
		{
			if (List.LoadingPrevious)
				RenderSkeleton(builder, 16, 3);
			foreach (var row in List.Window.Rows)
				RenderRow(builder, 17, row);
			if (List.LoadingNext)
				RenderSkeleton(builder, 18, 3);
			// The empty message only shows once no page load is pending, so it doesn't flash
			// between pages.
			if (List.Window.Count == 0 && !List.LoadingPrevious && !List.LoadingNext)
			{
				builder.OpenElement(19, "tr");
				builder.OpenElement(20, "td");
				// The colspan follows ColumnCount, which must stay in step with the headers above.
				builder.AddAttribute(21, "colspan", ColumnCount);
				builder.AddAttribute(22, "class", "text-center py-5");
				builder.AddMarkupContent(23, "<i class=\"bi bi-list-ul\" aria-hidden=\"true\" style=\"font-size:2rem; color:var(--text-muted); display:block; margin-bottom:0.5rem;\"></i>");
				builder.AddMarkupContent(24, "<span class=\"text-muted small\">No events recorded</span>");
				builder.CloseElement();
				builder.CloseElement();
			}
		}
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderSortableHeader(RenderTreeBuilder builder, int sequence, string column, string label)
	{
		// A region gives each header its own sequence numbers, so the optional Source header
		// doesn't shift the others when ShowSource toggles.
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "th");
		builder.AddAttribute(1, "class", "th-sortable");
		builder.AddAttribute(2, "aria-sort", AriaSort(column));
		builder.OpenElement(3, "button");
		builder.AddAttribute(4, "type", "button");
		builder.AddAttribute(5, "class", "sort-btn");
		// The column name is captured per header, so each button reports its own column to OnSort.
		builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSort.InvokeAsync(column)));
		builder.AddContent(7, label + " ");
		builder.AddContent(8, SortIcon(column));
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	private void RenderSkeleton(RenderTreeBuilder builder, int sequence, int rows)
	{
		builder.OpenRegion(sequence);
		builder.OpenComponent<SkeletonRows>(0);
		builder.AddComponentParameter(1, "Rows", rows);
		builder.AddComponentParameter(2, "Columns", ColumnCount);
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private void RenderRow(RenderTreeBuilder builder, int sequence, WindowRow<NormalizedEvent> row)
	{
		var e = row.Row;
		var href = $"/events/n/{e.Id}";
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "tr");
		builder.AddAttribute(1, "data-page", row.Page);
		// Only a page's first row carries data-page-start; null makes Blazor leave the attribute
		// off the others.
		builder.AddAttribute(2, "data-page-start", row.StartsPage ? (object)row.Page : null);
		builder.AddAttribute(3, "class", "row-link " + (List.FreshIds.Contains(e.Id) ? "row-new" : ""));
		builder.AddAttribute(4, "tabindex", "0");
		builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(href)));
		builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, k =>
		{
			// Enter and Space both open the event, matching a click, since the row is focusable
			// through tabindex 0.
			if (k.Key is "Enter" or " ")
				Nav.NavigateTo(href);
		}));
		// Keying rows by event id lets rows keep their DOM elements as the window gains pages
		// above or below them.
		builder.SetKey(e.Id);

		builder.OpenElement(7, "td");
		builder.AddAttribute(8, "data-label", "Date / Time");
		builder.OpenElement(9, "time");
		builder.AddAttribute(10, "class", "text-muted small");
		builder.AddAttribute(11, "datetime", e.Timestamp.ToString("o"));
		builder.AddContent(12, DisplayHelpers.Timestamp(e.Timestamp, Clock));
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(13, "td");
		builder.AddAttribute(14, "data-label", "Severity");
		builder.OpenComponent<SeverityBadge>(15);
		builder.AddComponentParameter(16, "Event", (EventSeverity?)e.Severity);
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(17, "td");
		builder.AddAttribute(18, "data-label", "Domain");
		builder.OpenElement(19, "span");
		builder.AddAttribute(20, "class", "type-chip");
		builder.OpenElement(21, "i");
		builder.AddAttribute(22, "class", "bi " + DisplayHelpers.DomainIcon(e.Domain) + " me-1");
		builder.AddAttribute(23, "aria-hidden", "true");
		builder.CloseElement();
		builder.AddContent(24, e.Domain);
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(25, "td");
		builder.AddAttribute(26, "data-label", "Event Type");
		builder.OpenElement(27, "span");
		builder.AddAttribute(28, "class", "fw-medium");
		builder.AddContent(29, e.EventType);
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(30, "td");
		builder.AddAttribute(31, "data-label", "Nature");
		builder.OpenElement(32, "span");
		builder.AddAttribute(33, "class", "text-muted small");
		builder.AddContent(34, e.Nature);
		builder.CloseElement();
		builder.CloseElement();

		if (ShowSource)
			RenderSourceCell(builder, 35, e);

		RenderValueCell(builder, 36, e);

		builder.OpenElement(37, "td");
		builder.AddAttribute(38, "style", "width:1%;");
		builder.OpenComponent<DetailsLink>(39);
		builder.AddComponentParameter(40, "Href", href);
		builder.AddComponentParameter(41, "Label", "View event " + e.EventType);
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseRegion();
	}

	private void RenderSourceCell(RenderTreeBuilder builder, int sequence, NormalizedEvent e)
	{
		// The source links to its sensor, its person, or for an arming event
		// to its place's arming tab; anything else is plain text.
		string? href = e.SensorId.HasValue ? $"/sensors/{e.SensorId}"
			: e.PersonId.HasValue ? $"/people/{e.PersonId}"
			: e.Category == "Arming" && e.SiteId.HasValue ? $"/places/{e.SiteId}?tab=arming"
			: null;

		builder.OpenRegion(sequence);
		builder.OpenElement(0, "td");
		builder.AddAttribute(1, "data-label", "Source");
		builder.AddAttribute(2, "class", "name-cell");
		if (href is not null)
		{
			builder.OpenComponent<TruncatedName>(3);
			builder.AddComponentParameter(4, "Text", e.SourceName);
			builder.AddComponentParameter(5, "Href", href);
			builder.AddComponentParameter(6, "Class", "breadcrumb-link");
			builder.CloseComponent();
		}
		else
		{
			builder.OpenComponent<TruncatedName>(7);
			builder.AddComponentParameter(8, "Text", e.SourceName);
			builder.CloseComponent();
		}
		builder.CloseElement();
		builder.CloseRegion();
	}

	// An event with a camera image or clip shows that evidence in its value cell.
	private static bool ShowsEvidence(NormalizedEvent e) => e.CameraImageId.HasValue || e.CameraClipId.HasValue;

	private void RenderValueCell(RenderTreeBuilder builder, int sequence, NormalizedEvent e)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "td");
		builder.AddAttribute(1, "data-label", "Value");
		// A value with evidence shown goes to the camera branch instead of the number.
		if (e.NumericValue.HasValue && !ShowsEvidence(e))
		{
			builder.OpenElement(2, "span");
			builder.AddAttribute(3, "class", "fw-medium " + DisplayHelpers.SensorValueClass(
				TypeOf(e) ?? default,
				TypeOf(e).HasValue ? e.NumericValue : null,
				default(SensorStatus),
				"",
				DisplayHelpers.IsMeasurement(e)));
			builder.AddContent(4, DisplayHelpers.EventValue(e, TypeOf(e)));
			builder.CloseElement();
		}
		else if (e.CameraImageId.HasValue || e.CameraClipId.HasValue)
		{
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "d-flex align-items-center gap-1");
			if (e.CameraImageId is { } imageId)
			{
				builder.OpenElement(7, "div");
				builder.AddAttribute(8, "style", "height:32px; width:48px;");
				builder.OpenComponent<CameraSnapshot>(9);
				builder.AddComponentParameter(10, "ImageId", (int?)imageId);
				builder.AddComponentParameter(11, "Style", "height:32px; width:48px; border-radius:3px; object-fit:cover; display:block;");
				builder.CloseComponent();
				builder.CloseElement();

				// Boxes show only after the store has answered for this image with at least one
				// item; before that the thumbnail is shown alone.
				if (_detections.GetValueOrDefault(imageId) is { Items.Count: > 0 } stored)
				{
					var summary = DetectionDisplay.Summary(stored.Items);
					builder.OpenElement(12, "span");
					builder.AddAttribute(13, "class", "det-count");
					builder.AddAttribute(14, "title", summary);
					builder.AddMarkupContent(15, "<i class=\"bi bi-bounding-box\" aria-hidden=\"true\"></i>");
					builder.AddContent(16, stored.Items.Count);
					builder.OpenElement(17, "span");
					builder.AddAttribute(18, "class", "visually-hidden");
					builder.AddContent(19, " objects detected: ");
					builder.AddContent(20, summary);
					builder.CloseElement();
					builder.CloseElement();
				}
			}
			if (e.CameraClipId.HasValue)
				builder.AddMarkupContent(21, "<span class=\"det-count\" title=\"Video clip\"><i class=\"bi bi-film\" aria-hidden=\"true\"></i><span class=\"visually-hidden\">Video clip</span></span>");
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseRegion();
	}
}
