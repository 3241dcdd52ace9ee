// Stands in for Opc.Ua.Client (OPCFoundation.NetStandard.Opc.Ua.Client, not served here): endpoint
// selection and a Session that reads, writes and browses the nodes of an in-process address space.
// An AddressSpace is registered under its endpoint URL (opc.tcp://host:port). A loopback URL that nothing
// registered is the device on this machine: its session gets an address space of its own, kept in the
// process, whose variables are the nodes written through it. Any other URL with no registered address
// space fails with BadNotConnected, as a refused connection would.
using System.Collections.Concurrent;

namespace Opc.Ua.Client;

public static class CoreClientUtils
{
    public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity) =>
        new() { EndpointUrl = discoveryUrl.TrimEnd('/'), SecurityPolicyUri = useSecurity ? "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256" : "http://opcfoundation.org/UA/SecurityPolicy#None" };
}

/// <summary>The nodes behind one endpoint URL: objects and variables under parents (i=85 Objects folder by default).</summary>
public sealed class AddressSpace : IDisposable
{
    private static readonly ConcurrentDictionary<string, AddressSpace> Endpoints = new(StringComparer.OrdinalIgnoreCase);
    internal sealed record Node(NodeId Id, string Name, NodeClass Class, NodeId Parent) { public object? Value; public DateTime Timestamp; }
    internal readonly ConcurrentDictionary<NodeId, Node> Nodes = new();
    public string EndpointUrl { get; }
    /// <summary>True for the address space made for an unregistered loopback endpoint: a write to an unknown node adds it.</summary>
    internal bool AddsWrittenNodes { get; private init; }
    public NamespaceTable NamespaceUris { get; } = ["http://opcfoundation.org/UA/", "urn:dalsavik:standin"];

    private AddressSpace(string url) => EndpointUrl = url;

    public static AddressSpace Register(string endpointUrl) => Endpoints[endpointUrl.TrimEnd('/')] = new AddressSpace(endpointUrl.TrimEnd('/'));
    internal static AddressSpace? Find(string endpointUrl) => Endpoints.GetValueOrDefault(endpointUrl.TrimEnd('/'));
    internal static AddressSpace? FindOrAddLoopback(string endpointUrl) =>
        Find(endpointUrl) ?? (Uri.TryCreate(endpointUrl, UriKind.Absolute, out var uri) && uri.IsLoopback
            ? Endpoints.GetOrAdd(endpointUrl.TrimEnd('/'), url => new AddressSpace(url) { AddsWrittenNodes = true })
            : null);

    public AddressSpace AddObject(string nodeId, string name, string parentNodeId = "i=85") => Add(nodeId, name, NodeClass.Object, parentNodeId, null);
    public AddressSpace AddVariable(string nodeId, string name, object? value, string parentNodeId = "i=85") => Add(nodeId, name, NodeClass.Variable, parentNodeId, value);

    private AddressSpace Add(string nodeId, string name, NodeClass cls, string parent, object? value)
    {
        var id = NodeId.Parse(nodeId);
        Nodes[id] = new Node(id, name, cls, NodeId.Parse(parent)) { Value = value, Timestamp = DateTime.UtcNow };
        return this;
    }

    /// <summary>The current value of a variable, as the last write left it.</summary>
    public object? ValueOf(string nodeId) => Nodes.TryGetValue(NodeId.Parse(nodeId), out var n) ? n.Value : null;

    public void Dispose() => Endpoints.TryRemove(new KeyValuePair<string, AddressSpace>(EndpointUrl, this));
}

public sealed class Session : IDisposable
{
    private static readonly NodeId ObjectsFolder = new(85u);
    private readonly AddressSpace _space;
    private bool _closed;

    private Session(AddressSpace space) => _space = space;

    public NamespaceTable NamespaceUris => _space.NamespaceUris;

    public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
        bool checkDomain, string sessionName, uint sessionTimeout, UserIdentity identity, IList<string>? preferredLocales, CancellationToken ct = default)
    {
        var space = AddressSpace.FindOrAddLoopback(endpoint.Description.EndpointUrl)
            ?? throw new ServiceResultException(StatusCodes.BadNotConnected, $"Could not connect to {endpoint.Description.EndpointUrl}.");
        return Task.FromResult(new Session(space));
    }

    public DataValue ReadValue(NodeId nodeId)
    {
        EnsureOpen();
        if (!_space.Nodes.TryGetValue(nodeId, out var node) || node.Class != NodeClass.Variable)
            throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, $"Node {nodeId} is unknown.");
        lock (node) return new DataValue(new Variant(node.Value)) { SourceTimestamp = node.Timestamp, ServerTimestamp = DateTime.UtcNow };
    }

    public ResponseHeader Write(RequestHeader? requestHeader, WriteValueCollection nodesToWrite,
        out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        EnsureOpen();
        results = [];
        diagnosticInfos = [];
        foreach (var w in nodesToWrite)
        {
            if (w.NodeId is not null && _space.AddsWrittenNodes && w.AttributeId == Attributes.Value)
                _space.Nodes.TryAdd(w.NodeId, new AddressSpace.Node(w.NodeId, w.NodeId.Identifier.ToString()!, NodeClass.Variable, ObjectsFolder));
            if (w.NodeId is null || !_space.Nodes.TryGetValue(w.NodeId, out var node)) { results.Add(StatusCodes.BadNodeIdUnknown); continue; }
            if (node.Class != NodeClass.Variable || w.AttributeId != Attributes.Value) { results.Add(StatusCodes.BadNotWritable); continue; }
            var value = w.Value?.Value;
            // A variable keeps its type: a value of another type than the stored one is refused.
            if (node.Value is not null && value is not null && node.Value.GetType() != value.GetType()) { results.Add(StatusCodes.BadTypeMismatch); continue; }
            lock (node) { node.Value = value; node.Timestamp = DateTime.UtcNow; }
            results.Add(StatusCodes.Good);
        }
        return new ResponseHeader();
    }

    public ResponseHeader Browse(RequestHeader? requestHeader, ViewDescription? view, NodeId nodeToBrowse, uint maxResultsToReturn,
        BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint nodeClassMask,
        out byte[] continuationPoint, out ReferenceDescriptionCollection references)
    {
        EnsureOpen();
        continuationPoint = [];
        references = [];
        var found = browseDirection == BrowseDirection.Inverse
            ? _space.Nodes.Values.Where(n => n.Id.Equals(_space.Nodes.GetValueOrDefault(nodeToBrowse)?.Parent))
            : _space.Nodes.Values.Where(n => n.Parent.Equals(nodeToBrowse));
        foreach (var n in found.Where(n => nodeClassMask == 0 || ((uint)n.Class & nodeClassMask) != 0).OrderBy(n => n.Name))
        {
            if (maxResultsToReturn > 0 && references.Count >= maxResultsToReturn) break;
            references.Add(new ReferenceDescription { NodeId = new ExpandedNodeId(n.Id), BrowseName = new QualifiedName(n.Name, n.Id.NamespaceIndex), DisplayName = new LocalizedText(n.Name), NodeClass = n.Class });
        }
        return new ResponseHeader();
    }

    public StatusCode Close() { _closed = true; return StatusCodes.Good; }

    private void EnsureOpen()
    {
        if (_closed) throw new ServiceResultException(StatusCodes.BadNotConnected, "The session is closed.");
    }

    public void Dispose() => _closed = true;
}
