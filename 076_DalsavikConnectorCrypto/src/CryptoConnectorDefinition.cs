/*
 * Declares the crypto connector's metadata and its four capabilities (hash, HMAC sign, encrypt and
 * decrypt) as static contracts. Each contract lists the settings a node carries and the output
 * keys it returns. The executors below read those same setting names from node settings and return
 * objects whose property names match the OutputsSchema keys, so renaming a setting or output here
 * means renaming it in the matching executor too. Select settings are shared static instances
 * reused across capabilities, while Capabilities itself is rebuilt on each read.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Crypto;

/// <summary>
/// Connector for cryptographic operations: hashing, HMAC signing, and AES symmetric encryption/decryption.
/// </summary>
public sealed class CryptoConnectorDefinition : DeviceConnectorDefinition
{
    /// <summary>
    /// The executors report this same "crypto" id together with their capability ids "hash",
    /// "encrypt" and "decrypt", so a change here has to be mirrored in each of them.
    /// </summary>
    public override string ConnectorId => "crypto";
    public override string DisplayName => "Crypto";
    public override string Icon => "🔐";
    public override string Color => "#7c3aed";
    public override string Description => "Hash, HMAC-sign, and encrypt/decrypt data for signed integrations and secrets.";
    /// <summary>
    /// Declared at connector level; every capability below also sets CloudCompatible to true.
    /// </summary>
    public override bool SupportsCloudExecution => true;

    /// <summary>
    /// Shared by hash and hmac. Only "base64" selects base64 in CryptoFormatHelper.FormatBytes, and
    /// any other value, including a missing one, gives lowercase hex. A 32-byte SHA-256 digest
    /// therefore comes out as 64 hex characters or 44 base64 characters.
    /// </summary>
    private static readonly SettingDefinition OutputFormatSetting = new()
    {
        Name = "outputFormat",
        Label = "Output Format",
        Type = "select",
        DefaultValue = "hex",
        Options =
        [
            new SettingOption { Value = "hex",    Label = "Hex"    },
            new SettingOption { Value = "base64", Label = "Base64" },
        ]
    };

    /// <summary>
    /// Option values are the exact, case-sensitive strings the hash executor's switch accepts, and
    /// the SHA256 default is also the executor's fallback when the setting is absent.
    /// </summary>
    private static readonly SettingDefinition HashAlgorithmSetting = new()
    {
        Name = "algorithm",
        Label = "Algorithm",
        Type = "select",
        Required = true,
        DefaultValue = "SHA256",
        Options =
        [
            new SettingOption { Value = "MD5",    Label = "MD5"    },
            new SettingOption { Value = "SHA1",   Label = "SHA-1"  },
            new SettingOption { Value = "SHA256", Label = "SHA-256"},
            new SettingOption { Value = "SHA384", Label = "SHA-384"},
            new SettingOption { Value = "SHA512", Label = "SHA-512"},
        ]
    };

    /// <summary>
    /// Uses the same setting name "algorithm" as the hash setting; no capability lists both, so the
    /// shared name does not collide within one node's settings.
    /// </summary>
    private static readonly SettingDefinition HmacAlgorithmSetting = new()
    {
        Name = "algorithm",
        Label = "Algorithm",
        Type = "select",
        Required = true,
        DefaultValue = "HMACSHA256",
        Options =
        [
            new SettingOption { Value = "HMACSHA1",   Label = "HMAC-SHA1"  },
            new SettingOption { Value = "HMACSHA256", Label = "HMAC-SHA256"},
            new SettingOption { Value = "HMACSHA384", Label = "HMAC-SHA384"},
            new SettingOption { Value = "HMACSHA512", Label = "HMAC-SHA512"},
        ]
    };

    /// <summary>
    /// Expression-bodied, so every read builds a new list and new contract objects; only the three
    /// static SettingDefinition instances are shared between reads. Encrypt's ciphertext and iv
    /// outputs are both base64 and line up with decrypt's input and iv settings. The 32 bytes in
    /// the key label is the length both AES executors enforce after base64 decoding, which is a
    /// 44-character base64 string.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities =>
    [
        new CapabilityContract
        {
            // Although input is marked Required, the hash and encrypt executors fall back to the
            // upstream pipeline value when it is blank. In real runs they also return an input
            // property beyond the keys listed in OutputsSchema, and simulated runs add a simulated
            // flag.
            CapabilityId       = "hash",
            DisplayName        = "Hash",
            Icon               = "🔑",
            Color              = Color,
            Category           = "integration",
            CapabilityType     = Core.Connectors.CapabilityType.IntegrationAction,
            SecurityLevel      = SecurityLevel.Safe,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Computes a cryptographic hash of the input text.",
            Settings           = [HashAlgorithmSetting, new() { Name = "input", Label = "Input Text", Type = "textarea", Required = true }, OutputFormatSetting],
            OutputsSchema      = new()
            {
                ["hash"]      = "string — computed hash digest",
                ["algorithm"] = "string — algorithm used",
                ["ok"]        = "boolean — success flag",
            }
        },
        new CapabilityContract
        {
            CapabilityId       = "hmac",
            DisplayName        = "HMAC Sign",
            Icon               = "✒️",
            Color              = Color,
            Category           = "integration",
            CapabilityType     = Core.Connectors.CapabilityType.IntegrationAction,
            SecurityLevel      = SecurityLevel.Safe,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Computes an HMAC signature of the input text using a secret key.",
            Settings           =
            [
                HmacAlgorithmSetting,
                new() { Name = "secretKey", Label = "Secret Key", Type = "text", Required = true, IsSecret = true },
                new() { Name = "input",     Label = "Input Text", Type = "textarea", Required = true },
                OutputFormatSetting,
            ],
            OutputsSchema      = new()
            {
                ["hmac"]      = "string — computed HMAC signature",
                ["algorithm"] = "string — algorithm used",
                ["ok"]        = "boolean — success flag",
            }
        },
        new CapabilityContract
        {
            CapabilityId       = "encrypt",
            DisplayName        = "Encrypt",
            Icon               = "🔒",
            Color              = Color,
            Category           = "integration",
            CapabilityType     = Core.Connectors.CapabilityType.IntegrationAction,
            SecurityLevel      = SecurityLevel.Safe,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Encrypts input text with AES-256-CBC using a base64 key; generates a random IV.",
            Settings           =
            [
                new() { Name = "key", Label = "Key (base64, 32 bytes)", Type = "text",     Required = true, IsSecret = true },
                new() { Name = "input", Label = "Plaintext",            Type = "textarea", Required = true },
            ],
            OutputsSchema      = new()
            {
                ["ciphertext"] = "string — base64-encoded encrypted data",
                ["iv"]         = "string — base64-encoded initialization vector",
                ["ok"]         = "boolean — success flag",
            }
        },
        new CapabilityContract
        {
            CapabilityId       = "decrypt",
            DisplayName        = "Decrypt",
            Icon               = "🔓",
            Color              = Color,
            Category           = "integration",
            CapabilityType     = Core.Connectors.CapabilityType.IntegrationAction,
            SecurityLevel      = SecurityLevel.Safe,
            HasInput           = true,
            HasOutput          = true,
            IsSideEffectFree   = true,
            CloudCompatible    = true,
            Description        = "Decrypts AES-256-CBC ciphertext using a base64 key and IV.",
            Settings           =
            [
                new() { Name = "key",       Label = "Key (base64, 32 bytes)",  Type = "text",     Required = true, IsSecret = true },
                new() { Name = "iv",        Label = "IV (base64)",             Type = "text",     Required = true },
                new() { Name = "input",     Label = "Ciphertext (base64)",     Type = "textarea", Required = true },
            ],
            OutputsSchema      = new()
            {
                ["plaintext"] = "string — decrypted text",
                ["ok"]        = "boolean — success flag",
            }
        },
    ];
}
