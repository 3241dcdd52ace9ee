/*
 * Translates the text settings of a BACnet node into the System.IO.BACnet types used for
 * ReadProperty and WriteProperty, and declares the connector's two capabilities with their
 * settings forms. The executors call MapPropertyId, CreateObjectId, CreateAddress and, for writes,
 * ParseWriteValue before opening a client with CreateClient, so an unsupported name throws an
 * ArgumentException before any network traffic. The capability settings use the same keys and
 * defaults (port 47808, propertyId presentValue) that the executors fall back to. The object type
 * option values are camelCase forms that MapObjectType accepts once lowercased.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.BACnet;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;

namespace Dalsavik.Connector.Bacnet;

internal static class BacnetConnectionHelper
{
    /// <summary>
    /// Binds a BACnet/IP UDP transport to local port 47808 and starts it; the executors wrap the
    /// returned client in a using block, so each request opens and closes its own socket.
    /// </summary>
    public static BacnetClient CreateClient()
    {
        var client = new BacnetClient(new BacnetIpUdpProtocolTransport(47808));
        client.Start();
        return client;
    }

    /// <summary>
    /// 47808 is the standard BACnet/IP port, so it is left out of the address string; any other
    /// port is appended, e.g. host with port 47809 becomes host:47809.
    /// </summary>
    public static BacnetAddress CreateAddress(string ipAddress, int port)
    {
        var address = port == 47808 ? ipAddress : $"{ipAddress}:{port}";
        return new BacnetAddress(BacnetAddressTypes.IP, address);
    }

    /// <summary>
    /// The instance number is passed through unchecked; an unknown type name throws an
    /// ArgumentException from MapObjectType.
    /// </summary>
    public static BacnetObjectId CreateObjectId(string objectType, uint instance)
    {
        return new BacnetObjectId(MapObjectType(objectType), instance);
    }

    /// <summary>
    /// Resolves a user-entered property name in three steps: blank input means present value, a
    /// name already starting with PROP_ is parsed directly, and any other name is converted from
    /// camelCase or kebab-case to upper snake case and prefixed with PROP_.
    /// </summary>
    public static BacnetPropertyIds MapPropertyId(string propertyId)
    {
        if (string.IsNullOrWhiteSpace(propertyId))
            return BacnetPropertyIds.PROP_PRESENT_VALUE;

        var value = propertyId.Trim();
        if (value.Equals("presentValue", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("present-value", StringComparison.OrdinalIgnoreCase))
        {
            return BacnetPropertyIds.PROP_PRESENT_VALUE;
        }

        // The parse ignores case, so prop_object_name also maps; a PROP_ name that is not a member
        // falls through to the conversion below instead of failing here.
        if (value.StartsWith("PROP_", StringComparison.OrdinalIgnoreCase) &&
            Enum.TryParse<BacnetPropertyIds>(value, true, out var fullEnum))
        {
            return fullEnum;
        }

        // value is non-empty here because blank input returned above, so indexing value[0] cannot
        // fail.
        var normalized = char.ToUpperInvariant(value[0]) + value[1..];
        // Example: objectName becomes OBJECT_NAME and then PROP_OBJECT_NAME; out-of-service
        // becomes OUT-OF-SERVICE and, after the hyphen replacement, PROP_OUT_OF_SERVICE.
        var enumName = "PROP_" + ToSnakeUpper(normalized).Replace('-', '_');
        if (Enum.TryParse<BacnetPropertyIds>(enumName, true, out var mapped))
            return mapped;

        // The executors catch this and report a generic read or write failure to the node.
        throw new ArgumentException($"Unsupported BACnet property identifier: {propertyId}");
    }

    /// <summary>
    /// Chooses the BACnet value from the object type's prefix and the text: binary objects take
    /// true/false or an unsigned number as ENUMERATED, multi-state objects take an unsigned state
    /// number, and any other numeric text is sent as a single-precision REAL, with the raw string
    /// as the last resort.
    /// </summary>
    public static BacnetValue ParseWriteValue(string objectType, string value)
    {
        var typeLower = objectType.Trim().ToLowerInvariant();
        // All three binary spellings accepted by MapObjectType start with binary, so one prefix
        // check covers them; text that is neither a bool nor an unsigned number falls through to
        // the numeric and string steps below.
        if (typeLower.StartsWith("binary", StringComparison.Ordinal))
        {
            // Example: binaryOutput with true gives ENUMERATED 1, and with 0 gives ENUMERATED 0.
            if (bool.TryParse(value, out var boolVal))
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, boolVal ? 1u : 0u);
            if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intVal))
                return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, intVal);
        }

        // All three multi-state spellings start with multi; a non-integer state falls through to
        // the float and string steps.
        if (typeLower.StartsWith("multi", StringComparison.Ordinal))
        {
            if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var state))
                return new BacnetValue(state);
        }

        // Invariant culture makes 21.5 parse the same whatever the host locale; the double is
        // narrowed to float, so 21.5 is sent as 21.5f.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
            return new BacnetValue((float)doubleValue);

        return new BacnetValue(value);
    }

    /// <summary>
    /// Returns the library's boxed value unchanged, so the node output carries whatever CLR type
    /// the decoder produced.
    /// </summary>
    public static object ConvertReadValue(BacnetValue value)
    {
        return value.Value;
    }

    /// <summary>
    /// Lowercases before matching, so analogInput, ANALOG_INPUT and analog-input all map to the
    /// same object type; any other name throws.
    /// </summary>
    private static BacnetObjectTypes MapObjectType(string objectType)
    {
        return objectType.Trim().ToLowerInvariant() switch
        {
            "analoginput" or "analog_input" or "analog-input" => BacnetObjectTypes.OBJECT_ANALOG_INPUT,
            "analogoutput" or "analog_output" or "analog-output" => BacnetObjectTypes.OBJECT_ANALOG_OUTPUT,
            "analogvalue" or "analog_value" or "analog-value" => BacnetObjectTypes.OBJECT_ANALOG_VALUE,
            "binaryinput" or "binary_input" or "binary-input" => BacnetObjectTypes.OBJECT_BINARY_INPUT,
            "binaryoutput" or "binary_output" or "binary-output" => BacnetObjectTypes.OBJECT_BINARY_OUTPUT,
            "binaryvalue" or "binary_value" or "binary-value" => BacnetObjectTypes.OBJECT_BINARY_VALUE,
            "multistateinput" or "multi_state_input" or "multi-state-input" => BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT,
            "multistateoutput" or "multi_state_output" or "multi-state-output" => BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT,
            "multistatevalue" or "multi_state_value" or "multi-state-value" => BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE,
            _ => throw new ArgumentException($"Unsupported BACnet object type: {objectType}")
        };
    }

    /// <summary>
    /// Inserts an underscore before every uppercase letter except the first and uppercases the
    /// rest, e.g. ObjectName becomes OBJECT_NAME; hyphens are kept for the caller to replace, and
    /// null or empty input is returned unchanged.
    /// </summary>
    private static string ToSnakeUpper(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var chars = new List<char>(value.Length + 4);
        for (int index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsUpper(current) && index > 0)
                chars.Add('_');
            chars.Add(char.ToUpperInvariant(current));
        }

        return new string(chars.ToArray());
    }
}

/// <summary>
/// Describes the connector to the host: its identity and display data plus the settings and output
/// schema of the readProperty and writeProperty capabilities, the same ids the two executors
/// report, with cloud execution turned off for the connector and for each capability.
/// </summary>
public sealed class BacnetConnectorDefinition : DeviceConnectorDefinition
{
    public override string ConnectorId => "bacnet";
    public override string DisplayName => "BACnet";
    public override string Icon => "🏢";
    public override string Color => "#0ea5e9";
    public override string Description => "Read and write BACnet/IP device object properties.";
    public override bool SupportsCloudExecution => false;

    /// <summary>
    /// Holds one object type select that both capabilities reuse through ObjectTypeOptions[0], so
    /// the choices stay identical for read and write.
    /// </summary>
    private static readonly SettingDefinition[] ObjectTypeOptions =
    [
        new SettingDefinition
        {
            Name = "objectType",
            Label = "Object Type",
            Type = "select",
            Required = true,
            Options =
            [
                new SettingOption { Value = "analogInput", Label = "Analog Input" },
                new SettingOption { Value = "analogOutput", Label = "Analog Output" },
                new SettingOption { Value = "analogValue", Label = "Analog Value" },
                new SettingOption { Value = "binaryInput", Label = "Binary Input" },
                new SettingOption { Value = "binaryOutput", Label = "Binary Output" },
                new SettingOption { Value = "binaryValue", Label = "Binary Value" },
                new SettingOption { Value = "multiStateInput", Label = "Multi-State Input" },
                new SettingOption { Value = "multiStateOutput", Label = "Multi-State Output" },
                new SettingOption { Value = "multiStateValue", Label = "Multi-State Value" }
            ]
        }
    ];

    /// <summary>
    /// Expression-bodied, so a new list of contracts is built on every read; the setting names
    /// match the keys the executors look up, and only the read capability is marked side-effect
    /// free.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            CapabilityId = "readProperty",
            DisplayName = "Read Property",
            Icon = "📖",
            Color = "#0ea5e9",
            Category = "integration",
            CapabilityType = CapabilityType.Execute,
            SecurityLevel = SecurityLevel.Low,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = false,
            Description = "Reads a property from a BACnet object via BACnet/IP ReadProperty.",
            Settings =
            [
                new SettingDefinition { Name = "ipAddress", Label = "Device IP Address", Type = "text", Required = true },
                new SettingDefinition { Name = "port", Label = "Port", Type = "number", DefaultValue = "47808" },
                new SettingDefinition { Name = "deviceId", Label = "BACnet Device Instance", Type = "number", Required = true },
                ObjectTypeOptions[0],
                new SettingDefinition { Name = "objectInstance", Label = "Object Instance", Type = "number", Required = true },
                new SettingDefinition { Name = "propertyId", Label = "Property Identifier", Type = "text", DefaultValue = "presentValue", Required = true }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["value"] = "any — value of the requested property",
                ["propertyId"] = "string — property identifier that was read",
                ["ok"] = "boolean — success flag"
            }
        },
        new CapabilityContract
        {
            CapabilityId = "writeProperty",
            DisplayName = "Write Property",
            Icon = "✍️",
            Color = "#0ea5e9",
            Category = "integration",
            CapabilityType = CapabilityType.Execute,
            SecurityLevel = SecurityLevel.Low,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = false,
            CloudCompatible = false,
            Description = "Writes a value to a property on a BACnet object via BACnet/IP WriteProperty.",
            Settings =
            [
                new SettingDefinition { Name = "ipAddress", Label = "Device IP Address", Type = "text", Required = true },
                new SettingDefinition { Name = "port", Label = "Port", Type = "number", DefaultValue = "47808" },
                new SettingDefinition { Name = "deviceId", Label = "BACnet Device Instance", Type = "number", Required = true },
                ObjectTypeOptions[0],
                new SettingDefinition { Name = "objectInstance", Label = "Object Instance", Type = "number", Required = true },
                new SettingDefinition { Name = "propertyId", Label = "Property Identifier", Type = "text", DefaultValue = "presentValue", Required = true },
                new SettingDefinition { Name = "value", Label = "Value", Type = "text", Required = true },
                new SettingDefinition { Name = "priority", Label = "Write Priority (1-16)", Type = "number" }
            ],
            OutputsSchema = new Dictionary<string, object?>
            {
                ["ok"] = "boolean — success flag",
                ["propertyId"] = "string — property identifier that was written",
                ["value"] = "any — value that was written"
            }
        }
    ];
}
