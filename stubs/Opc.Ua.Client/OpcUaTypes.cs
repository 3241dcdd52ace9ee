// Stands in for the OPC Foundation .NET Standard stack (OPCFoundation.NetStandard.Opc.Ua[.Client],
// not served here): only the types and members the OPC UA connector (090) uses. Plain stand-in: no
// opc.tcp wire protocol. Configuration types are inert; the real work (node ids, values, status
// codes, read/write/browse) runs against an address space kept in this process (see Session.cs).
using System.Globalization;

namespace Opc.Ua;

public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2 }

public sealed class CertificateIdentifier
{
    public string? StoreType { get; set; }
    public string? StorePath { get; set; }
    public string? SubjectName { get; set; }
}

public sealed class SecurityConfiguration
{
    public CertificateIdentifier? ApplicationCertificate { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool RejectSHA1SignedCertificates { get; set; }
    public ushort MinimumCertificateKeySize { get; set; }
}

public sealed class TransportQuotas { public int OperationTimeout { get; set; } }
public sealed class ClientConfiguration { public int DefaultSessionTimeout { get; set; } }
public sealed class TraceConfiguration { }

public sealed class CertificateValidationEventArgs : EventArgs
{
    public CertificateValidationEventArgs(ServiceResult error) => Error = error;
    public ServiceResult Error { get; }
    public bool Accept { get; set; }
}

public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

public sealed class CertificateValidator
{
    public event CertificateValidationEventHandler? CertificateValidation;
    internal bool HasHandlers => CertificateValidation is not null;
}

public sealed class ApplicationConfiguration
{
    public string? ApplicationName { get; set; }
    public string? ApplicationUri { get; set; }
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration? SecurityConfiguration { get; set; }
    public TransportQuotas? TransportQuotas { get; set; }
    public ClientConfiguration? ClientConfiguration { get; set; }
    public TraceConfiguration? TraceConfiguration { get; set; }
    public CertificateValidator CertificateValidator { get; } = new();

    public Task Validate(ApplicationType applicationType)
    {
        // Only the name and the presence of SecurityConfiguration are checked; the SDK's Validate
        // also validates the security settings themselves.
        if (string.IsNullOrWhiteSpace(ApplicationName) || SecurityConfiguration is null)
            throw new ServiceResultException(StatusCodes.BadConfigurationError, "ApplicationName and SecurityConfiguration are required.");
        ApplicationType = applicationType;
        return Task.CompletedTask;
    }
}

public static class Utils
{
    public static string Format(string text, params object?[] args) => string.Format(CultureInfo.InvariantCulture, text, args);
    public static string GetHostName() => System.Net.Dns.GetHostName();
}

public sealed class EndpointDescription
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string SecurityPolicyUri { get; set; } = "http://opcfoundation.org/UA/SecurityPolicy#None";
}

public sealed class EndpointConfiguration
{
    public int OperationTimeout { get; set; }
    public static EndpointConfiguration Create(ApplicationConfiguration configuration) =>
        new() { OperationTimeout = configuration.TransportQuotas?.OperationTimeout ?? 120_000 };
}

public sealed class ConfiguredEndpoint
{
    public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration? configuration)
    {
        Description = description;
        Configuration = configuration;
    }
    public EndpointDescription Description { get; }
    public EndpointConfiguration? Configuration { get; }
}

public sealed class AnonymousIdentityToken { }

public sealed class UserIdentity
{
    public UserIdentity(AnonymousIdentityToken token) { }
    public UserIdentity(string username, string password) { UserName = username; Password = password; }
    public string? UserName { get; }
    internal string? Password { get; }
}

public readonly struct StatusCode : IEquatable<StatusCode>
{
    public StatusCode(uint code) => Code = code;
    public uint Code { get; }
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static implicit operator StatusCode(uint code) => new(code);
    public bool Equals(StatusCode other) => Code == other.Code;
    public override bool Equals(object? obj) => obj is StatusCode s && Equals(s);
    public override int GetHashCode() => (int)Code;
    public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
    public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
    public override string ToString() => StatusCodes.Names.TryGetValue(Code, out var n) ? n : $"0x{Code:X8}";
}

public static class StatusCodes
{
    public const uint Good = 0;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadConfigurationError = 0x80890000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    internal static readonly Dictionary<uint, string> Names = typeof(StatusCodes).GetFields()
        .Where(f => f.IsLiteral).ToDictionary(f => (uint)f.GetRawConstantValue()!, f => f.Name);
}

public class ServiceResult
{
    public ServiceResult(StatusCode code) => StatusCode = code;
    public StatusCode StatusCode { get; }
}

public sealed class ServiceResultException : Exception
{
    /// <summary>The message leads with the status's symbolic name, e.g. "[BadNodeIdUnknown] Node ns=2;s=X is unknown.".</summary>
    public ServiceResultException(uint statusCode, string message) : base($"[{new StatusCode(statusCode)}] {message}") => StatusCode = statusCode;
    public uint StatusCode { get; }
}

/// <summary>Numeric (i=) or string (s=) identifier in a namespace index, written "ns=2;s=Tank.Level" or "i=85".</summary>
public sealed class NodeId : IEquatable<NodeId>
{
    public NodeId(uint value, ushort namespaceIndex = 0) { Identifier = value; NamespaceIndex = namespaceIndex; }
    public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }
    public object Identifier { get; }
    public ushort NamespaceIndex { get; }

    public static NodeId Parse(string text)
    {
        ushort ns = 0;
        var rest = text.Trim();
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            var semi = rest.IndexOf(';');
            if (semi < 0 || !ushort.TryParse(rest[3..semi], out ns))
                throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, $"Invalid node id '{text}'.");
            rest = rest[(semi + 1)..];
        }
        // Only i= and s= identifiers parse here; g= (Guid) and b= (ByteString) ids, which the SDK
        // accepts, throw BadNodeIdInvalid.
        if (rest.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(rest[2..], out var num)) return new NodeId(num, ns);
        if (rest.StartsWith("s=", StringComparison.Ordinal)) return new NodeId(rest[2..], ns);
        throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, $"Invalid node id '{text}'.");
    }

    public bool Equals(NodeId? other) => other is not null && NamespaceIndex == other.NamespaceIndex && Equals(Identifier, other.Identifier);
    public override bool Equals(object? obj) => Equals(obj as NodeId);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Identifier);
    public override string ToString() =>
        (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + (Identifier is uint n ? $"i={n}" : $"s={Identifier}");
}

public sealed class NamespaceTable : List<string> { }

public sealed class ExpandedNodeId
{
    public ExpandedNodeId(NodeId nodeId) => InnerNodeId = nodeId;
    internal NodeId InnerNodeId { get; }
    /// <summary>
    /// The namespace table is ignored, and the wrapped NodeId is returned as it is; the SDK uses
    /// the table to turn a namespace URI into an index.
    /// </summary>
    public static NodeId? ToNodeId(ExpandedNodeId? nodeId, NamespaceTable namespaceTable) => nodeId?.InnerNodeId;
    public override string ToString() => InnerNodeId.ToString();
}

public readonly struct Variant
{
    public Variant(object? value) => Value = value;
    public object? Value { get; }
    public override string ToString() => Value?.ToString() ?? "(null)";
}

public sealed class DataValue
{
    public DataValue() { }
    public DataValue(Variant value) => WrappedValue = value;
    public Variant WrappedValue { get; set; }
    public object? Value => WrappedValue.Value;
    public StatusCode StatusCode { get; set; } = StatusCodes.Good;
    public DateTime SourceTimestamp { get; set; }
    public DateTime ServerTimestamp { get; set; }
}

public sealed class ExtensionObject { public object? Body { get; set; } }

public static class Attributes { public const uint Value = 13; }

public sealed class WriteValue
{
    public NodeId? NodeId { get; set; }
    public uint AttributeId { get; set; }
    public DataValue? Value { get; set; }
}

public sealed class WriteValueCollection : List<WriteValue> { }
public sealed class StatusCodeCollection : List<StatusCode> { }
public sealed class DiagnosticInfoCollection : List<object> { }
public sealed class RequestHeader { }
public sealed class ResponseHeader { public StatusCode ServiceResult { get; set; } }
public sealed class ViewDescription { }

public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }

[Flags]
public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }

public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(33u);
    public static readonly NodeId Organizes = new(35u);
}

public sealed class LocalizedText
{
    public LocalizedText(string text) => Text = text;
    public string Text { get; }
    public override string ToString() => Text;
}

public sealed class QualifiedName
{
    public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
    public string Name { get; }
    public ushort NamespaceIndex { get; }
}

public sealed class ReferenceDescription
{
    public ExpandedNodeId NodeId { get; set; } = null!;
    public QualifiedName? BrowseName { get; set; }
    public LocalizedText? DisplayName { get; set; }
    public NodeClass NodeClass { get; set; }
}

public sealed class ReferenceDescriptionCollection : List<ReferenceDescription> { }
