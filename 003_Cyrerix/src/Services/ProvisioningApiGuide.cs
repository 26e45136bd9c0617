/*
 * Holds the static reference data behind the provisioning API documentation, and turns one request
 * description into a sample call ready to copy. The records and read-only lists describe the
 * endpoints, the field tables, the status codes and the JSON examples. SensorTypes builds the
 * sensor type table from the SensorType enum, keeping the types that
 * ProvisioningService.IsProvisionable accepts. Render trims the base URL, appends the path and
 * passes the request to one of three private builders, each of which assembles text with a
 * StringBuilder. Every builder reads the API key from the CYRERIX_API_KEY environment variable,
 * which SetKeyCommand sets for each language, and no state is kept between calls.
 */
using System.Text;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Reference content for the provisioning API's documentation: its endpoints, the fields of
/// each request and response, the status codes, the JSON examples and the sensor type ids, and
/// sample calls rendered in curl, PowerShell and Python.
/// </summary>
public static class ProvisioningApiGuide
{
	/// <summary>
	/// One row of the endpoint table: the HTTP verb, the path with any {id} placeholder, the key
	/// scope the call needs, and a one-line summary.
	/// </summary>
	public sealed record Endpoint(string Method, string Path, string Scope, string Summary);

	/// <summary>
	/// One row of a field table. Name is a dotted path that uses [] for array elements, such as
	/// sensors[].type, and Notes is an empty string when there is nothing to add.
	/// </summary>
	public sealed record ApiField(string Name, string Type, string Notes);

	/// <summary>
	/// A status code paired with the meaning the reference gives it.
	/// </summary>
	public sealed record ApiStatus(int Code, string Meaning);

	/// <summary>
	/// One request an example is rendered for. Body is the request body, sent as JSON when it is
	/// set; Authorized adds the same "Authorization: Bearer $CYRERIX_API_KEY" step in every
	/// language.
	/// </summary>
	public sealed record Request(string Method, string Path, string? Body = null, bool Authorized = true);

	/// <summary>One sensor type as the reference lists it.</summary>
	public sealed record SensorTypeRow(int Id, string Name, string Category, bool ApiOnly);

	/// <summary>
	/// The ingest token the response examples show.
	/// </summary>
	public const string SampleToken = "6f1c2a3e-8d4b-4f60-9a1e-3c5b7d9e0f12";

	/// <summary>
	/// Request body for POST /api/v1/sites/ensure, with \r\n line breaks and two-space indentation.
	/// Each type number is a sensor type id, the integer value that SensorTypes lists.
	/// </summary>
	public const string EnsureSiteRequestExample = "{\r\n  \"name\": \"Warehouse North\",\r\n  \"description\": \"Main warehouse\",\r\n  \"sensors\": [\r\n    { \"name\": \"Dock door\", \"type\": 14 },\r\n    { \"name\": \"Freezer 1\", \"type\": 72 },\r\n    { \"name\": \"Gate camera\", \"type\": 104 }\r\n  ]\r\n}";

	public const string EnsurePeopleRequestExample = "{\r\n  \"people\": [\r\n    { \"name\": \"Anna Berg\", \"description\": \"Night guard\", \"pulseEnabled\": true },\r\n    { \"name\": \"Erik Lund\" }\r\n  ]\r\n}";

	public const string EnsurePanelsRequestExample = "{\r\n  \"panels\": [\r\n    {\r\n      \"name\": \"Main panel\",\r\n      \"siteName\": \"Warehouse North\",\r\n      \"accountCode\": \"A1B2\",\r\n      \"zones\": [\r\n        { \"number\": 1, \"name\": \"Dock door\" },\r\n        { \"number\": 2, \"name\": \"Office PIR\" }\r\n      ]\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// A body holding one numeric value, short enough to render on a single line inside any of the
	/// three samples.
	/// </summary>
	public const string SensorReadingExample = "{ \"value\": 21.5 }";

	public const string PersonEventExample = "{ \"eventType\": \"Keepalive\" }";

	public const string SitesResponseExample = "{\r\n  \"sites\": [\r\n    {\r\n      \"id\": 7,\r\n      \"name\": \"Warehouse North\",\r\n      \"description\": \"Main warehouse\",\r\n      \"createdAt\": \"2026-10-18T09:00:00Z\",\r\n      \"sensorCount\": 3\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// The sensor's token is the same string as SampleToken, and created is null, as it is for
	/// every sensor in a response that is not from an ensure call.
	/// </summary>
	public const string SiteResponseExample = "{\r\n  \"id\": 7,\r\n  \"name\": \"Warehouse North\",\r\n  \"description\": \"Main warehouse\",\r\n  \"createdAt\": \"2026-10-18T09:00:00Z\",\r\n  \"sensors\": [\r\n    {\r\n      \"id\": 31, \"name\": \"Dock door\", \"type\": 14, \"typeName\": \"Door Magnetic Contact\", \"unit\": \"\", \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"6f1c2a3e-8d4b-4f60-9a1e-3c5b7d9e0f12\", \"created\": null\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// created is true on the place and on each sensor, which is what a first ensure call returns
	/// when it made all of them; that call answers 201.
	/// </summary>
	public const string EnsureSiteResponseExample = "{\r\n  \"id\": 7,\r\n  \"name\": \"Warehouse North\",\r\n  \"created\": true,\r\n  \"sensors\": [\r\n    {\r\n      \"id\": 31, \"name\": \"Dock door\", \"type\": 14, \"typeName\": \"Door Magnetic Contact\", \"unit\": \"\", \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"6f1c2a3e-8d4b-4f60-9a1e-3c5b7d9e0f12\", \"created\": true\r\n    },\r\n    {\r\n      \"id\": 32, \"name\": \"Freezer 1\", \"type\": 72, \"typeName\": \"Freezer Temperature\", \"unit\": \"°C\", \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"0b7e4d21-5a39-4c8e-b1f6-2d9a8c3e7f45\", \"created\": true\r\n    }\r\n  ]\r\n}";

	public const string PeopleResponseExample = "{\r\n  \"people\": [\r\n    {\r\n      \"id\": 12, \"name\": \"Anna Berg\", \"description\": \"Night guard\", \"pulseEnabled\": true, \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"c41d9e07-2b6a-4f3c-8e15-7a0d3b9f6e28\", \"created\": null\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// The top-level created is a count, here 2, while each person's created is a boolean flag.
	/// </summary>
	public const string EnsurePeopleResponseExample = "{\r\n  \"created\": 2,\r\n  \"people\": [\r\n    {\r\n      \"id\": 12, \"name\": \"Anna Berg\", \"description\": \"Night guard\", \"pulseEnabled\": true, \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"c41d9e07-2b6a-4f3c-8e15-7a0d3b9f6e28\", \"created\": true\r\n    },\r\n    {\r\n      \"id\": 13, \"name\": \"Erik Lund\", \"description\": null, \"pulseEnabled\": false, \"status\": \"Unknown\",\r\n      \"lastSeen\": \"2026-10-18T09:00:00Z\", \"token\": \"9e2f6a10-7c4d-4b83-a5e9-1f3d8c0b2a67\", \"created\": true\r\n    }\r\n  ]\r\n}";

	public const string PanelsResponseExample = "{\r\n  \"panels\": [\r\n    {\r\n      \"id\": 3, \"name\": \"Main panel\", \"description\": null, \"accountCode\": \"A1B2\", \"siteId\": 7, \"siteName\": \"Warehouse North\",\r\n      \"encrypted\": false,\r\n      \"zones\": [ { \"number\": 1, \"name\": \"Dock door\" }, { \"number\": 2, \"name\": \"Office PIR\" } ],\r\n      \"created\": null\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// The count of 1 above 0 makes this a 201 answer, as EnsurePanelsResponseFields states.
	/// </summary>
	public const string EnsurePanelsResponseExample = "{\r\n  \"created\": 1,\r\n  \"panels\": [\r\n    {\r\n      \"id\": 3, \"name\": \"Main panel\", \"description\": null, \"accountCode\": \"A1B2\", \"siteId\": 7, \"siteName\": \"Warehouse North\",\r\n      \"encrypted\": false,\r\n      \"zones\": [ { \"number\": 1, \"name\": \"Dock door\" }, { \"number\": 2, \"name\": \"Office PIR\" } ],\r\n      \"created\": true\r\n    }\r\n  ]\r\n}";

	/// <summary>
	/// A 400 body. Each detail's field is an index path into the request, so sensors[0].type points
	/// at the first sensor's type.
	/// </summary>
	public const string ValidationErrorExample = "{\r\n  \"error\": \"The request is invalid.\",\r\n  \"details\": [\r\n    { \"field\": \"sensors[0].type\", \"message\": \"Sensor type 2 cannot be created through the API.\" }\r\n  ]\r\n}";

	/// <summary>
	/// A 409 body. It lists the conflicting sensor by name, together with the type name and id it
	/// already has.
	/// </summary>
	public const string ConflictErrorExample = "{\r\n  \"error\": \"Some sensors already exist with a different type. Nothing was changed.\",\r\n  \"details\": [\r\n    { \"field\": \"sensors[0].type\", \"message\": \"'Dock door' already exists as Door Magnetic Contact (14).\" }\r\n  ]\r\n}";

	public const string UnauthorizedErrorExample = "{ \"error\": \"Missing or invalid API key.\" }";

	public const string ForbiddenErrorExample = "{ \"error\": \"This API key lacks the required scope.\" }";

	/// <summary>
	/// The 404 example carries details as null, while the 401, 403 and 429 examples leave details
	/// out; this matches ErrorFields.
	/// </summary>
	public const string NotFoundErrorExample = "{ \"error\": \"Site not found.\", \"details\": null }";

	public const string RateLimitErrorExample = "{ \"error\": \"Rate limit exceeded. Slow down and retry later.\" }";

    /// <summary>
    /// Every GET here needs sites:read and every ensure POST needs sites:write. The 403 row in
    /// Statuses describes a call that breaks this split.
    /// </summary>
    public static readonly IReadOnlyList<Endpoint> Endpoints =
    [
        new("GET", "/api/v1/sites", "sites:read", "List the organisation's places with their sensor counts."),
		new("GET", "/api/v1/sites/{id}", "sites:read", "One place with its sensors and their ingest tokens."),
		new("POST", "/api/v1/sites/ensure", "sites:write", "Create a place and its sensors if they do not exist."),
		new("GET", "/api/v1/people", "sites:read", "List people with their Pulse tokens."),
		new("POST", "/api/v1/people/ensure", "sites:write", "Create people, each with their Pulse tracker, if they do not exist."),
		new("GET", "/api/v1/panels", "sites:read", "List alarm panels with their account codes and zones."),
		new("POST", "/api/v1/panels/ensure", "sites:write", "Create alarm panels and the zones they lack if they do not exist."),
	];
	/// <summary>
	/// The names carry the sites[] prefix because these fields sit inside the array of the list
	/// response.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> SiteSummaryFields =
	[
		new("sites[].id", "integer", "The place's id, for GET /api/v1/sites/{id}."),
		new("sites[].name", "string", ""),
		new("sites[].description", "string | null", "null when the place has none."),
		new("sites[].createdAt", "string", "UTC, ISO 8601."),
		new("sites[].sensorCount", "integer", ""),
	];

	/// <summary>
	/// The sensor object shared by the site detail response and the ensure response. created is the
	/// only field whose value depends on which call produced it.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> SensorFields =
	[
		new("id", "integer", ""),
		new("name", "string", ""),
		new("type", "integer", "The sensor type's id: see Sensor type ids under Reference."),
		new("typeName", "string", "The type's name as the interface shows it."),
		new("unit", "string", "The type's default unit; empty when it has none."),
		new("status", "string", "Online, Offline, Warning or Unknown. A new sensor is Unknown until it first reports."),
		new("lastSeen", "string", "UTC, ISO 8601. For a new sensor, the time it was created."),
		new("token", "string", "The sensor's ingest token. The sensor (or its gateway) reports to POST /ingest/{token}."),
		new("created", "boolean | null", "Only the ensure call sets it: true when that call created the sensor. null in lists."),
	];

	/// <summary>
	/// Limits for an ensure-site request. Names match ignoring case and surrounding spaces, so "
	/// warehouse north " finds an existing "Warehouse North", and descriptions apply only when
	/// something is created.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsureSiteRequestFields =
	[
		new("name", "string", "Required, 1–100 characters. Matched against the organisation's places, ignoring case and surrounding spaces."),
		new("description", "string", "At most 500 characters. Used only when the place is created."),
		new("sensors", "array", "Required, 1–200 objects."),
		new("sensors[].name", "string", "Required, 1–100 characters. Matched within the place, ignoring case and surrounding spaces."),
		new("sensors[].type", "integer", "Required. The sensor type's id."),
		new("sensors[].description", "string", "At most 500 characters. Used only when the sensor is created."),
	];
	/// <summary>
	/// Top level of the ensure-site response. sensors holds the whole place, so it can list more
	/// sensors than the request named.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsureSiteResponseFields =
	[
		new("id", "integer", "The place's id."),
		new("name", "string", ""),
		new("created", "boolean", "true when this call created the place (status 201)."),
		new("sensors", "array", "Every sensor of the place, not only the requested ones, in creation order: the sensor object above."),
	];
	/// <summary>
	/// The person object. Its status values differ from the sensor statuses and include PanicAlarm.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> PersonFields =
	[
		new("id", "integer", ""),
		new("name", "string", ""),
		new("description", "string | null", ""),
		new("pulseEnabled", "boolean", "Whether the person's Pulse tracker is accepted. While it is false their token refuses every event."),
		new("status", "string", "Unknown, Online, PanicAlarm or Offline."),
		new("lastSeen", "string", "UTC, ISO 8601."),
		new("token", "string", "The person's Pulse token: the app on their phone reports to POST /ingest/{token}."),
		new("created", "boolean | null", "Only the ensure call sets it: true when that call created the person."),
	];

	/// <summary>
	/// pulseEnabled, like description, is read only when the person is created, so sending it again
	/// for an existing person does not change them.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsurePeopleRequestFields =
	[
		new("people", "array", "Required, 1–200 objects."),
		new("people[].name", "string", "Required, 1–100 characters. Matched against the organisation's people, ignoring case and surrounding spaces."),
		new("people[].description", "string", "At most 500 characters. Used only when the person is created."),
		new("people[].pulseEnabled", "boolean", "Default false. Set true to let the person's phone report at once. Used only when the person is created."),
	];

	/// <summary>
	/// Unlike the site response, people holds only the requested people, and created is a count
	/// rather than a flag.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsurePeopleResponseFields =
	[
		new("created", "integer", "How many people this call created (status 201 when above 0)."),
		new("people", "array", "Every requested person, existing or new: the person object above."),
	];
	/// <summary>
	/// The panel object. The encryption key itself never appears, only whether one exists.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> PanelFields =
	[
		new("id", "integer", ""),
		new("name", "string", ""),
		new("description", "string | null", ""),
		new("accountCode", "string", "What the panel puts in its SIA DC-09 and Contact ID messages; it routes them to this panel."),
		new("siteId", "integer | null", "The place the panel belongs to, when it has one."),
		new("siteName", "string | null", ""),
		new("encrypted", "boolean", "Whether the panel has an encryption key. The key is set in the interface, never through the API."),
		new("zones", "array", "Objects with number (integer) and name (string), by number."),
		new("created", "boolean | null", "Only the ensure call sets it: true when that call created the panel."),
	];

	/// <summary>
	/// Panel limits are tighter than site limits: at most 50 panels and 200 zones each. accountCode
	/// accepts 1–16 hex digits and is unique across the whole server.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsurePanelsRequestFields =
	[
		new("panels", "array", "Required, 1–50 objects."),
		new("panels[].name", "string", "Required, 1–100 characters. Matched against the organisation's panels, ignoring case and surrounding spaces."),
		new("panels[].description", "string", "At most 500 characters. Used only when the panel is created."),
		new("panels[].siteName", "string", "A place that already exists. Used only when the panel is created; a name that matches no place, or several, is a 409."),
		new("panels[].accountCode", "string", "1–16 hexadecimal digits. Used only when the panel is created. Account codes are unique across every organisation on the server; one that is taken is a 409. Omitted: Cyrerix generates an 8-digit code."),
		new("panels[].zones", "array", "At most 200 objects. The panel gains the zones it lacks; zones it has keep their names."),
		new("panels[].zones[].number", "integer", "Required, 0–65535. The zone number the panel reports."),
		new("panels[].zones[].name", "string", "Required, 1–100 characters."),
	];

	/// <summary>
	/// Same shape as EnsurePeopleResponseFields, with the counts and entries applying to panels.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> EnsurePanelsResponseFields =
	[
		new("created", "integer", "How many panels this call created (status 201 when above 0)."),
		new("panels", "array", "Every requested panel, existing or new: the panel object above."),
	];
	/// <summary>
	/// details has three forms: filled for 400 and 409, null for 404, and absent for 401, 403 and
	/// 429.
	/// </summary>
	public static readonly IReadOnlyList<ApiField> ErrorFields =
	[
		new("error", "string", "What went wrong, in a sentence."),
		new("details", "array | null", "Filled for 400 and 409: objects with field (which part of the request, e.g. sensors[0].type) and message. null on a 404, and left out on 401, 403 and 429."),
	];

	/// <summary>
	/// Codes are listed in ascending order. 200 and 201 separate an ensure call that created
	/// nothing from one that created something.
	/// </summary>
	public static readonly IReadOnlyList<ApiStatus> Statuses =
	[
		new(200, "The request worked. An ensure call answers 200 when it created nothing: everything was there already."),
		new(201, "An ensure call created something. The body lists everything the request asked for, with the created flags."),
		new(400, "The JSON is invalid or a field is wrong. details names each field. Nothing was written."),
		new(401, "The key is missing, malformed, unknown, revoked, expired or suspended, and the answer does not say which. A request that did not use HTTPS where it is required is refused the same way, with a message that says so."),
		new(403, "The key is valid but lacks the scope: a sites:read key calling an ensure endpoint."),
		new(404, "No such place in your organisation. A place of another organisation answers the same."),
		new(409, "A conflict. details lists every one, and nothing was written (see Conflicts below)."),
		new(413, "The body is larger than the limit."),
		new(415, "An ensure call whose Content-Type is not application/json."),
		new(429, "Too many requests, or too many failed authentications from your address. Retry-After says how many seconds to wait."),
	];

	/// <summary>
	/// Three values. Label and Render handle Curl and PowerShell by name and treat every other
	/// value as Python.
	/// </summary>
	public enum Language { Curl, PowerShell, Python }

	/// <summary>
	/// Display name for a language. Any value besides Curl and PowerShell, including an
	/// out-of-range cast, returns "Python".
	/// </summary>
	public static string Label(this Language language) => language switch
	{
		Language.Curl => "curl",
		Language.PowerShell => "PowerShell",
		_ => "Python",
	};

	/// <summary>Every sensor type that can be provisioned, by id, with the category the interface
	/// shows.</summary>
	public static IReadOnlyList<SensorTypeRow> SensorTypes() =>
		Enum.GetValues<SensorType>()
			.Where(ProvisioningService.IsProvisionable)
			.OrderBy(t => (int)t)
			.Select(t => new SensorTypeRow(
				(int)t,
				SensorMeta.GetName(t),
				SensorMeta.GetCategoryName(SensorMeta.GetCategory(t)),
				(int)t < 6))
			.ToList();

	/// <summary>One request as a sample call in the given language, sent to baseUrl followed by
	/// the request's path.</summary>
	public static string Render(Request request, Language language, string baseUrl)
	{
		// TrimEnd removes every trailing slash before the path, which starts with its own slash.
		// For example, baseUrl "x/" or "x//" with "/api/v1/sites" both give "x/api/v1/sites", with
		// no doubled slash.
		var url = baseUrl.TrimEnd('/') + request.Path;
		// Curl and PowerShell are matched by name, and every other value, Python included, goes to
		// the Python builder.
		return language switch
		{
			Language.Curl => Curl(request, url),
			Language.PowerShell => PowerShell(request, url),
			_ => Python(request, url),
		};
	}

	/// <summary>
	/// Builds a shell command whose lines are joined by a backslash and newline. A POST with a body
	/// gives curl -X POST "url", then the Authorization header, the Content-Type header and -d
	/// '{body}', each indented on its own line.
	/// </summary>
	private static string Curl(Request r, string url)
	{
		var sb = new StringBuilder("curl ");
		// GET is curl's default verb, so -X is written only for other verbs. The comparison is
		// exact, so a lowercase "get" would still produce -X get.
		if (r.Method != "GET")
		{
			sb.Append("-X ").Append(r.Method).Append(' ');
		}
		// Double quotes make the shell pass the URL, including any ? or &, as a single argument.
		sb.Append('"').Append(url).Append('"');
		if (r.Authorized)
		{
			// Double quotes let the shell expand $CYRERIX_API_KEY, the variable that SetKeyCommand
			// exports for curl.
			sb.Append(" \\\n  -H \"Authorization: Bearer $CYRERIX_API_KEY\"");
		}
		if (r.Body is not null)
		{
			// Content-Type is written only together with a body. The body goes inside single
			// quotes so the shell keeps its double quotes as they are.
			sb.Append(" \\\n  -H \"Content-Type: application/json\" \\\n  -d '").Append(r.Body).Append('\'');
		}
		return sb.ToString();
	}

	/// <summary>
	/// Writes assignment lines first and then one Invoke-RestMethod line that refers to them, so
	/// $headers and $body are defined before that line uses them.
	/// </summary>
	private static string PowerShell(Request r, string url)
	{
		var sb = new StringBuilder();
		if (r.Authorized)
		{
			// PowerShell reads the key from $env:CYRERIX_API_KEY, the variable SetKeyCommand sets
			// for that language.
			sb.Append("$headers = @{ Authorization = \"Bearer $env:CYRERIX_API_KEY\" }\n");
		}
		if (r.Body is not null)
		{
			// A single-quoted here-string. The opening @' must end its line and the closing '@
			// must start one, which is why newlines surround the body; PowerShell does not expand
			// anything inside it.
			sb.Append("$body = @'\n").Append(r.Body).Append("\n'@\n");
		}
		sb.Append("Invoke-RestMethod ");
		// For any verb other than GET, Method[0] needs a non-empty Method; an empty string would
		// throw an IndexOutOfRangeException here.
		if (r.Method != "GET")
		{
			// -Method with the verb spelled the way PowerShell spells it: "Post", not "POST".
			sb.Append("-Method ").Append(r.Method[0]).Append(r.Method[1..].ToLowerInvariant()).Append(' ');
		}
		sb.Append("-Uri \"").Append(url).Append('"');
		if (r.Authorized)
		{
			// Refers to the $headers hashtable written at the top, and only when that hashtable
			// was written.
			sb.Append(" -Headers $headers");
		}
		if (r.Body is not null)
		{
			// -ContentType is given alongside -Body, because Invoke-RestMethod sends the
			// here-string text as it is.
			sb.Append(" -ContentType \"application/json\" -Body $body");
		}
		return sb.ToString();
	}

	/// <summary>
	/// Writes a short script: imports, one requests call with each argument on its own indented
	/// line, then raise_for_status and print. A GET without a body gets only the url and a headers
	/// line that holds Authorization alone.
	/// </summary>
	private static string Python(Request r, string url)
	{
		var sb = new StringBuilder("import os\nimport requests\n\n");
		var headers = new List<string>();
		// The Authorization line precedes Content-Type, and a call without a body names only
		// Authorization.
		if (r.Authorized)
		{
			// The f-string reads the key when the script runs, and os.environ raises KeyError if
			// CYRERIX_API_KEY is not set.
			headers.Add("\"Authorization\": f\"Bearer {os.environ['CYRERIX_API_KEY']}\"");
		}
		if (r.Body is not null)
		{
			headers.Add("\"Content-Type\": \"application/json\"");
		}
		// The lowercased verb names the requests function: "POST" becomes requests.post and "GET"
		// becomes requests.get.
		sb.Append("response = requests.").Append(r.Method.ToLowerInvariant()).Append("(\n    \"").Append(url).Append("\",\n");
		// When Authorized is false and there is no body, the headers argument is left out
		// entirely.
		if (headers.Count > 0)
		{
			sb.Append("    headers={").Append(string.Join(", ", headers)).Append("},\n");
		}
		if (r.Body is not null)
		{
			// Triple double quotes hold the body's double quotes and line breaks unchanged, and
			// data= sends that string as it is, with the Content-Type header added above.
			sb.Append("    data=\"\"\"").Append(r.Body).Append("\"\"\",\n");
		}
		// raise_for_status raises on a 4xx or 5xx answer, so print(response.json()) runs only for
		// a successful response.
		sb.Append(")\nresponse.raise_for_status()\nprint(response.json())");
		return sb.ToString();
	}

	/// <summary>The set-key line of the first step, in the language's own syntax.</summary>
	public static string SetKeyCommand(Language language) => language switch
	{
		Language.PowerShell => "$env:CYRERIX_API_KEY = \"rvr_…\"",
		_ => "export CYRERIX_API_KEY=\"rvr_…\"",
	};
}
