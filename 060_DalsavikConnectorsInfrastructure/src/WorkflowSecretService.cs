/*
 * Encrypts, masks or decrypts secret setting values inside a workflow graph JSON, using the node
 * registry to learn which settings of each node type are secret. All three public methods share
 * TransformSecrets, which walks nodes[*].data.settings and replaces each non-empty secret string
 * with the transform's result. A null result leaves the value in place. JSON that cannot be
 * parsed, or a graph without a nodes list, is returned as given.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using Dalsavik.Core.Engine;
using Dalsavik.Core.Security;

namespace Dalsavik.Connectors.Infrastructure;

public class WorkflowSecretService : IWorkflowSecretService
{
    /// <summary>
    /// MaskSecrets writes this value in place of any encrypted secret.
    /// </summary>
    public const string SecretSetSentinel = "__secret_set__";

    private readonly INodeRegistry _registry;
    private readonly ISecretEncryptor _encryptor;
    private readonly ILogger<WorkflowSecretService> _log;

    public WorkflowSecretService(
        INodeRegistry registry,
        ISecretEncryptor encryptor,
        ILogger<WorkflowSecretService> log)
    {
        _registry = registry;
        _encryptor = encryptor;
        _log = log;
    }

    public string EncryptSecrets(string graphJson)
        => TransformSecrets(graphJson, value =>
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Returning null makes TransformSecrets skip the write, so the sentinel stays in the
            // JSON instead of being encrypted as a new secret.
            if (value == SecretSetSentinel) return null!; // null = preserve on update
            // Values already recognized as encrypted pass through, so calling this twice does not
            // encrypt twice.
            return _encryptor.IsEncrypted(value) ? value : _encryptor.Encrypt(value);
        });

    /// <summary>
    /// Only values the encryptor recognizes as encrypted are replaced; all other values pass
    /// through unchanged.
    /// </summary>
    public string MaskSecrets(string graphJson)
        => TransformSecrets(graphJson, value =>
            _encryptor.IsEncrypted(value) ? SecretSetSentinel : value);

    public string DecryptSecrets(string graphJson)
        => TransformSecrets(graphJson, value =>
            _encryptor.IsEncrypted(value) ? _encryptor.Decrypt(value) : value);

    private string TransformSecrets(string graphJson, Func<string, string> transform)
    {
        JsonNode? root;
        try
        {
            // Any parse failure is logged at debug level and the input is returned unchanged.
            root = JsonNode.Parse(graphJson);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[WorkflowSecretService] Malformed graph JSON — returning unchanged.");
            return graphJson;
        }

        var nodes = root?["nodes"]?.AsArray();
        if (nodes == null) return graphJson;

        foreach (var node in nodes)
        {
            if (node == null) continue;

            var data = node["data"];
            if (data == null) continue;

            var nodeType = data["nodeType"]?.GetValue<string>();
            if (nodeType == null) continue;

            var def = _registry.Get(nodeType);
            if (def == null) continue;

            // Which settings are secret comes from the registry definition, so nodes with
            // unregistered types are left untouched.
            var secretSettings = def.Settings.Where(s => s.IsSecret).ToList();
            if (secretSettings.Count == 0) continue;

            var settings = data["settings"];
            if (settings == null) continue;

            foreach (var secret in secretSettings)
            {
                var prop = settings[secret.Name];
                if (prop == null) continue;
                var raw = prop.GetValue<string>();
                if (string.IsNullOrEmpty(raw)) continue;
                var transformed = transform(raw);
                // A null from the transform keeps the original value.
                if (transformed == null) continue;
                settings[secret.Name] = JsonValue.Create(transformed);
            }
        }

        // The whole document is re-serialized, so the output does not keep the input's formatting.
        return root!.ToJsonString();
    }
}
