/*
 * Describes the calendar connector to the host: its identity and display details, plus four
 * capabilities for creating, listing, updating and deleting events, each with a settings form and
 * an output schema. Every capability's settings are its own fields followed by the shared
 * provider, base URL, token and calendar ID fields from CommonSettings, joined with Concat. The
 * output schemas and shared settings are static and built once, while Capabilities builds fresh
 * lists and arrays on every read. The ConnectorId "calendar" and CapabilityId strings match those
 * declared by executors such as DeleteEventExecutor.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Calendar;

public sealed class CalendarConnectorDefinition : DeviceConnectorDefinition
{
  public override string ConnectorId => "calendar";
  public override string DisplayName => "Calendar";

  /// <summary>
  /// Expression-bodied, so each read re-runs the collection expression and the Concat calls and
  /// returns equal but distinct objects. Security levels rise with impact: getEvents is ReadOnly
  /// and the only one marked IsSideEffectFree, createEvent and updateEvent are WriteSensitive, and
  /// deleteEvent is Destructive. In updateEvent only eventId is required, so every other field
  /// stays optional.
  /// </summary>
  public override IReadOnlyList<CapabilityContract> Capabilities =>
  [
    new CapabilityContract
    {
      // Only title, startTime and endTime are required here. DefaultValue is always a string even
      // for number and select types, such as "15" for reminderMinutes and "false" for isAllDay, so
      // a consumer must parse it.
      CapabilityId = "createEvent",
      DisplayName  = "Create Event",
      Icon         = "➕",
      Color        = "#2563eb",
      Category     = "business",
      CapabilityType = CapabilityType.Action,
      SecurityLevel  = SecurityLevel.WriteSensitive,
      HasInput  = true,
      HasOutput = true,
      Description = "Creates a new event on the calendar. Specify title, start/end times, location, and attendees. Supports both Microsoft 365 and Google Calendar APIs.",
      Settings = new[]
        {
          new SettingDefinition { Name = "title", Label = "Event Title", Type = "text", Required = true, Placeholder = "Team Standup Meeting" },
          new SettingDefinition { Name = "startTime", Label = "Start Time (ISO 8601)", Type = "text", Required = true, Placeholder = "2024-01-15T09:00:00Z" },
          new SettingDefinition { Name = "endTime", Label = "End Time (ISO 8601)", Type = "text", Required = true, Placeholder = "2024-01-15T10:00:00Z" },
          new SettingDefinition { Name = "location", Label = "Location", Type = "text", Placeholder = "Conference Room A or https://teams.microsoft.com/..." },
          new SettingDefinition { Name = "description", Label = "Description", Type = "textarea", Placeholder = "Weekly standup to review sprint progress" },
          new SettingDefinition { Name = "attendees", Label = "Attendees (comma-separated emails)", Type = "textarea", Placeholder = "alice@company.example, bob@company.example" },
          new SettingDefinition { Name = "reminderMinutes", Label = "Reminder (minutes before)", Type = "number", DefaultValue = "15" },
          new SettingDefinition
          {
            Name = "isAllDay", Label = "All-Day Event", Type = "select", DefaultValue = "false",
            Options = new List<SettingOption>(2)
            {
              new SettingOption { Value = "false", Label = "No — timed event" },
              new SettingOption { Value = "true", Label = "Yes — all-day event" },
            },
          },
        }.Concat(CommonSettings).ToArray(),
      OutputsSchema = CreateOutputs,
    },
    new CapabilityContract
    {
      CapabilityId = "getEvents",
      DisplayName  = "Get Events",
      Icon         = "📋",
      Color        = "#2563eb",
      Category     = "business",
      CapabilityType = CapabilityType.Action,
      SecurityLevel  = SecurityLevel.ReadOnly,
      HasInput  = true,
      HasOutput = true,
      IsSideEffectFree = true,
      Description = "Retrieves events from the calendar within a date range. Returns a list of events with details including title, time, location, and attendees.",
      Settings = new[]
        {
          new SettingDefinition { Name = "startDate", Label = "Start Date (ISO 8601)", Type = "text", Required = true, Placeholder = "2024-01-01T00:00:00Z" },
          new SettingDefinition { Name = "endDate", Label = "End Date (ISO 8601)", Type = "text", Required = true, Placeholder = "2024-01-31T23:59:59Z" },
          new SettingDefinition { Name = "maxResults", Label = "Max Results", Type = "number", DefaultValue = "50" },
          new SettingDefinition { Name = "searchQuery", Label = "Search Query (optional)", Type = "text", Placeholder = "Filter events by keyword" },
        }.Concat(CommonSettings).ToArray(),
      OutputsSchema = ListOutputs,
    },
    new CapabilityContract
    {
      CapabilityId = "updateEvent",
      DisplayName  = "Update Event",
      Icon         = "✏️",
      Color        = "#2563eb",
      Category     = "business",
      CapabilityType = CapabilityType.Action,
      SecurityLevel  = SecurityLevel.WriteSensitive,
      HasInput  = true,
      HasOutput = true,
      Description = "Updates an existing calendar event. Specify the event ID and any fields to change. Only provided fields are updated; others remain unchanged.",
      Settings = new[]
        {
          new SettingDefinition { Name = "eventId", Label = "Event ID", Type = "text", Required = true, Placeholder = "Event ID from a previous getEvents or createEvent step" },
          new SettingDefinition { Name = "title", Label = "New Title", Type = "text" },
          new SettingDefinition { Name = "startTime", Label = "New Start Time (ISO 8601)", Type = "text" },
          new SettingDefinition { Name = "endTime", Label = "New End Time (ISO 8601)", Type = "text" },
          new SettingDefinition { Name = "location", Label = "New Location", Type = "text" },
          new SettingDefinition { Name = "description", Label = "New Description", Type = "textarea" },
        }.Concat(CommonSettings).ToArray(),
      OutputsSchema = UpdateOutputs,
    },
    new CapabilityContract
    {
      CapabilityId = "deleteEvent",
      DisplayName  = "Delete Event",
      Icon         = "🗑️",
      Color        = "#2563eb",
      Category     = "business",
      CapabilityType = CapabilityType.Action,
      SecurityLevel  = SecurityLevel.Destructive,
      HasInput  = true,
      HasOutput = true,
      Description = "Deletes a calendar event by ID. This action is irreversible — the event cannot be recovered after deletion.",
      Settings = new[]
        {
          new SettingDefinition { Name = "eventId", Label = "Event ID", Type = "text", Required = true, Placeholder = "Event ID to delete" },
        }.Concat(CommonSettings).ToArray(),
      OutputsSchema = DeleteOutputs,
    },
  ];

  /// <summary>
  /// The shown executor only calls the provider's web API and never reads its device argument,
  /// which fits declaring cloud execution for the whole connector.
  /// </summary>
  public override bool SupportsCloudExecution => true;
  public override string Icon => "📅";
  public override string Color => "#2563eb";
  public override string Description => "Create, read, update, and delete calendar events via Microsoft 365 or Google Calendar APIs. Schedule meetings, set reminders, and manage appointments. Ideal for automating scheduling and appointment management workflows.";

  /// <summary>
  /// Each output schema maps a field name to a "type — description" text held as an object value.
  /// Keys here must match the names later steps look up in the step result.
  /// </summary>
  private static readonly Dictionary<string, object> CreateOutputs = new()
  {
    ["eventId"]    = "string — unique event identifier",
    ["title"]      = "string — event title",
    ["startTime"]  = "string — ISO 8601 start time",
    ["endTime"]    = "string — ISO 8601 end time",
    ["link"]       = "string — URL to view the event",
    ["ok"]         = "boolean — true if event was created successfully",
  };

  /// <summary>
  /// The events entry names the fields each list element carries, while eventCount gives how many
  /// elements were returned.
  /// </summary>
  private static readonly Dictionary<string, object> ListOutputs = new()
  {
    ["events"]     = "array — list of events {eventId, title, startTime, endTime, location, description}",
    ["eventCount"] = "number — number of events returned",
    ["ok"]         = "boolean — true if events were retrieved",
  };

  private static readonly Dictionary<string, object> UpdateOutputs = new()
  {
    ["eventId"]    = "string — updated event identifier",
    ["title"]      = "string — updated event title",
    ["ok"]         = "boolean — true if event was updated",
  };

  private static readonly Dictionary<string, object> DeleteOutputs = new()
  {
    ["eventId"]    = "string — deleted event identifier",
    ["ok"]         = "boolean — true if event was deleted",
  };

  /// <summary>
  /// Appended after each capability's own settings, so provider, apiBaseUrl, accessToken and
  /// calendarId always come last and in that order; the capacity of 4 matches the entry count. The
  /// calendarId default "primary" matches the executor's fallback when the setting is missing.
  /// accessToken is marked IsSecret and Required, and the executor re-checks it at run time except
  /// in dry runs.
  /// </summary>
  private static readonly List<SettingDefinition> CommonSettings = new(4)
  {
    new SettingDefinition
    {
      // Defaults to "microsoft", the same fallback DeleteEventExecutor uses when the setting is
      // absent. Option values must stay lowercase, because the executor compares against "google"
      // exactly.
      Name = "provider", Label = "Calendar Provider", Type = "select", DefaultValue = "microsoft",
      Options = new List<SettingOption>(2)
      {
        new SettingOption { Value = "microsoft", Label = "Microsoft 365 (Outlook)" },
        new SettingOption { Value = "google",    Label = "Google Calendar" },
      },
    },
    new SettingDefinition { Name = "apiBaseUrl", Label = "API Base URL", Type = "text", Placeholder = "https://graph.microsoft.com/v1.0 or https://www.googleapis.com/calendar/v3" },
    new SettingDefinition { Name = "accessToken", Label = "Access Token (OAuth 2.0)", Type = "password", IsSecret = true, Required = true, Placeholder = "Bearer token from OAuth flow" },
    new SettingDefinition { Name = "calendarId", Label = "Calendar ID", Type = "text", DefaultValue = "primary", Placeholder = "primary (default) or specific calendar ID" },
  };
}
