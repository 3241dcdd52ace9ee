/*
 * Declares the "booking" connector: its identity, how it is shown to users, and three read-only
 * sensor capabilities. Each capability comes with the settings form a user fills in and a schema
 * of the output fields it promises. The settings named here are the keys that
 * GetCurrentReservationExecutor reads from node.Settings, and the output schemas list the
 * properties its anonymous result objects carry. A setting or output renamed here must also be
 * renamed in the executor code, or the values will no longer line up.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Hospitality;

/// <summary>
/// Holds no state of its own; every member is either a constant string or built from the static
/// schema dictionaries declared at the end of the class.
/// </summary>
public sealed class BookingConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// GetCurrentReservationExecutor returns this same "booking" id together with the capability id
    /// of the first contract below, so keep these strings in step with any executor that serves
    /// them.
    /// </summary>
    public override string ConnectorId => "booking";
    public override string DisplayName => "Booking Integration";
    public override string Icon => "📅";
    public override string Color => "#2563eb";
    public override string Description => "Read reservations from Booking.com, Airbnb (iCal), or Google Calendar. Retrieve current and upcoming check-ins, guest details, and stay duration for hospitality automation.";

    /// <summary>
    /// Expression-bodied, so every read builds a new array and new contract objects, while all of
    /// them share the three static OutputsSchema dictionaries below.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities => new[]
    {
        new CapabilityContract
        {
            // The executor reads "source", "apiEndpoint", "apiKey", "propertyId" and "unitName"
            // under exactly these names. It compares the source value case-sensitively: "airbnb"
            // and "google-calendar" select iCal parsing, and any other value, including the
            // "booking.com" default, selects the REST path. Although propertyId is marked Required
            // here, the executor still substitutes an empty string when it is absent, and it
            // passes unitName back as it is.
            CapabilityId = "getCurrentReservation",
            DisplayName = "Get Current Reservation",
            Icon = "📅", Color = "#2563eb",
            Category = "hospitality",
            CapabilityType = CapabilityType.Sensor,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true,
            Description = "Retrieves the active reservation for a property unit — guest name, dates, duration, status.",
            Settings = new[]
            {
                new SettingDefinition { Name = "source", Label = "Booking Source", Type = "select", DefaultValue = "booking.com",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "booking.com", Label = "Booking.com API" },
                        new() { Value = "airbnb", Label = "Airbnb (iCal)" },
                        new() { Value = "google-calendar", Label = "Google Calendar" }
                    }
                },
                new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint / iCal URL", Type = "text",
                    Required = true, Placeholder = "https://admin.booking.com/... or iCal URL" },
                new SettingDefinition { Name = "apiKey", Label = "API Key / OAuth Token", Type = "password", IsSecret = true },
                new SettingDefinition { Name = "propertyId", Label = "Property / Room ID", Type = "text", Required = true },
                new SettingDefinition { Name = "unitName", Label = "Unit / Room Name", Type = "text",
                    Placeholder = "Room 1, Cabin A, etc." },
            },
            OutputsSchema = ReservationOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getUpcomingCheckIns",
            DisplayName = "Get Upcoming Check-Ins",
            Icon = "🔜", Color = "#0891b2",
            Category = "hospitality",
            CapabilityType = CapabilityType.Sensor,
            SecurityLevel = SecurityLevel.Safe,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true,
            Description = "Lists upcoming check-ins within a configurable time window.",
            Settings = new[]
            {
                new SettingDefinition { Name = "source", Label = "Booking Source", Type = "select", DefaultValue = "booking.com",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "booking.com", Label = "Booking.com API" },
                        new() { Value = "airbnb", Label = "Airbnb (iCal)" },
                        new() { Value = "google-calendar", Label = "Google Calendar" }
                    }
                },
                new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint / iCal URL", Type = "text", Required = true },
                new SettingDefinition { Name = "apiKey", Label = "API Key / OAuth Token", Type = "password", IsSecret = true },
                new SettingDefinition { Name = "propertyId", Label = "Property / Room ID", Type = "text", Required = true },
                new SettingDefinition { Name = "windowHours", Label = "Look-ahead (hours)", Type = "number",
                    DefaultValue = "48", Placeholder = "Hours into the future" },
            },
            OutputsSchema = UpcomingOutputs
        },
        new CapabilityContract
        {
            CapabilityId = "getGuestDetails",
            DisplayName = "Get Guest Details",
            Icon = "👤", Color = "#7c3aed",
            Category = "hospitality",
            CapabilityType = CapabilityType.Sensor,
            SecurityLevel = SecurityLevel.Sensitive,
            HasInput = true, HasOutput = true,
            IsSideEffectFree = true,
            Description = "Retrieves detailed guest information for a specific booking. Contains PII — marked as Sensitive.",
            Settings = new[]
            {
                new SettingDefinition { Name = "source", Label = "Booking Source", Type = "select", DefaultValue = "booking.com",
                    Options = new List<SettingOption>
                    {
                        new() { Value = "booking.com", Label = "Booking.com API" },
                        new() { Value = "airbnb", Label = "Airbnb (iCal)" },
                        new() { Value = "google-calendar", Label = "Google Calendar" }
                    }
                },
                new SettingDefinition { Name = "apiEndpoint", Label = "API Endpoint / iCal URL", Type = "text", Required = true },
                new SettingDefinition { Name = "apiKey", Label = "API Key / OAuth Token", Type = "password", IsSecret = true },
                new SettingDefinition { Name = "bookingId", Label = "Booking ID (from pipeline or manual)", Type = "text" },
            },
            OutputsSchema = GuestOutputs
        },
    };

    /// <summary>
    /// The values are human-readable type and meaning descriptions, not default values. The keys
    /// match the property names of the objects that GetCurrentReservationExecutor returns on its
    /// found, not-found and simulated paths. The simulated result adds one extra "simulated" flag.
    /// On the not-found paths the executor sets ok to true and found to false, so downstream logic
    /// should branch on found.
    /// </summary>
    private static readonly Dictionary<string, object> ReservationOutputs = new()
    {
        ["bookingId"] = "string — unique booking identifier",
        ["guestName"] = "string — primary guest name",
        ["guestEmail"] = "string | null — guest email address",
        ["guestPhone"] = "string | null — guest phone number",
        ["checkInDate"] = "string — ISO 8601 check-in date/time",
        ["checkOutDate"] = "string — ISO 8601 check-out date/time",
        ["nightCount"] = "number — number of nights",
        ["guestCount"] = "number | null — number of guests",
        ["unitName"] = "string — property / room name",
        ["status"] = "string — confirmed | pending | cancelled | checked-in | checked-out | no-show",
        ["source"] = "string — booking.com | airbnb | google-calendar",
        ["ok"] = "boolean — true if reservation was found",
        ["found"] = "boolean — true if there is an active reservation"
    };

    /// <summary>
    /// The structure of each element is described only inside the description string for
    /// "checkIns", so nothing enforces it. Keep it consistent with whatever the upcoming-check-ins
    /// executor emits.
    /// </summary>
    private static readonly Dictionary<string, object> UpcomingOutputs = new()
    {
        ["checkIns"] = "array — list of upcoming check-in objects {bookingId, guestName, checkInDate, unitName, source}",
        ["count"] = "number — total upcoming check-ins",
        ["ok"] = "boolean — true if query succeeded"
    };

    /// <summary>
    /// This schema belongs to the capability flagged SecurityLevel.Sensitive, since these fields
    /// describe a guest personally. Every field except guestName and ok is documented as nullable,
    /// because a source may not supply it.
    /// </summary>
    private static readonly Dictionary<string, object> GuestOutputs = new()
    {
        ["guestName"] = "string — guest full name",
        ["guestEmail"] = "string | null — email",
        ["guestPhone"] = "string | null — phone",
        ["nationality"] = "string | null — nationality / country code",
        ["language"] = "string | null — preferred language",
        ["previousStays"] = "number | null — number of previous stays (if available)",
        ["notes"] = "string | null — special requests or notes",
        ["ok"] = "boolean — true if guest details were found"
    };
}
