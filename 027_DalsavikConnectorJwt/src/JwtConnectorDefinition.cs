/*
 * Declares the "jwt" connector to the connector framework: display metadata plus two HMAC
 * capabilities, "sign" and "verify", each with its settings form and a described output shape. No
 * logic runs here. The setting names are the keys JwtSignExecutor and JwtVerifyExecutor read from
 * node.Settings. The capability IDs pair each contract with the executor whose ConnectorId and
 * CapabilityId match. Renaming a setting or ID here without changing the executors leaves them
 * reading null and falling back to a default or failing.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Jwt;

public sealed class JwtConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// One instance is placed in both capabilities' Settings, so a change to its options or default
    /// shows up in sign and verify alike. The three option values are the only names JwtCrypto.Sign
    /// accepts; a new option without a matching case there makes sign fail with an
    /// unsupported-algorithm message and makes verify report valid = false.
    /// </summary>
    private static readonly SettingDefinition AlgorithmSetting = new()
    {
        Name = "algorithm",
        Label = "Algorithm",
        Type = "select",
        Required = true,
        DefaultValue = "HS256",
        Options =
        [
            new SettingOption { Value = "HS256", Label = "HS256" },
            new SettingOption { Value = "HS384", Label = "HS384" },
            new SettingOption { Value = "HS512", Label = "HS512" },
        ]
    };

    /// <summary>
    /// Must equal the ConnectorId returned by both executors.
    /// </summary>
    public override string ConnectorId => "jwt";
    public override string DisplayName => "JWT";
    public override string Icon => "🔏";
    public override string Color => "#f59e0b";
    public override string Description => "Sign and verify JSON Web Tokens for API security in workflows.";
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// The expression-bodied property builds a new list, with new contracts, on every read.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Matches JwtSignExecutor.CapabilityId, just as "verify" below matches
            // JwtVerifyExecutor.CapabilityId.
            CapabilityId = "sign",
            DisplayName = "Sign JWT",
            Icon = "🖊\uFE0F",
            Color = "#f59e0b",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Trusted,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = true,
            Description = "Signs a JSON payload into a JWT using an HMAC secret key.",
            Settings =
            [
                AlgorithmSetting,
                new SettingDefinition { Name = "secretKey", Label = "Secret Key", Type = "text", Required = true, IsSecret = true },
                new SettingDefinition { Name = "payload", Label = "Payload (JSON)", Type = "textarea", Required = true },
                new SettingDefinition { Name = "issuer", Label = "Issuer (iss)", Type = "text" },
                new SettingDefinition { Name = "subject", Label = "Subject (sub)", Type = "text" },
                new SettingDefinition { Name = "expiresInSeconds", Label = "Expires In (seconds)", Type = "number" },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["token"] = "string — signed JWT",
                ["ok"] = "boolean — success flag",
            }
        },
        new CapabilityContract
        {
            CapabilityId = "verify",
            DisplayName = "Verify JWT",
            Icon = "✅",
            Color = "#f59e0b",
            Category = "integration",
            CapabilityType = CapabilityType.Action,
            SecurityLevel = SecurityLevel.Trusted,
            HasInput = true,
            HasOutput = true,
            IsSideEffectFree = true,
            CloudCompatible = true,
            Description = "Verifies a JWT signature and expiry using an HMAC secret key.",
            Settings =
            [
                AlgorithmSetting,
                new SettingDefinition { Name = "secretKey", Label = "Secret Key", Type = "text", Required = true, IsSecret = true },
                new SettingDefinition { Name = "token", Label = "JWT", Type = "textarea", Required = true },
            ],
            OutputsSchema = new Dictionary<string, object>
            {
                ["valid"] = "boolean — signature and expiry are valid",
                ["payload"] = "object — decoded JWT payload, if valid",
                ["ok"] = "boolean — success flag",
            }
        },
    ];
}
