/*
 * Calls the ServiceNow Table and Attachment REST endpoints through one HttpClient using relative
 * paths, so that client needs a base address. Record writes go through PostRecordAsync or
 * PatchRecordAsync. These serialize the payload with the source-generated JSON context, let
 * EnsureServiceNowSuccessAsync reject error responses, and then deserialize the result envelope.
 * The query and upload methods do the same steps inline. The client owns the HttpClient and
 * disposes it with itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Dalsavik.Connector.ServiceNow;

internal sealed class ServiceNowClient : IDisposable
{
    private readonly HttpClient _http;

    public ServiceNowClient(HttpClient http, IOptions<ServiceNowOptions> options)
    {
        _http = http;
    }

    /// <summary>
    /// Disposing this client also disposes the HttpClient passed in, so that HttpClient must not be
    /// reused afterward.
    /// </summary>
    public void Dispose() => _http.Dispose();

    public async Task<string> CreateIncidentAsync(CreateIncidentRequest request, CancellationToken cancellationToken = default)
    {
        // Title becomes ShortDescription; the other fields map by name.
        var payload = new IncidentWritePayload
        {
            ShortDescription = request.Title,
            Description = request.Description,
            Urgency = request.Urgency,
            Impact = request.Impact,
        };

        var envelope = await PostRecordAsync<IncidentWritePayload, ServiceNowEnvelope<ServiceNowRecord>>(
            "/api/now/table/incident",
            payload,
            ServiceNowJsonSerializerContext.Default.IncidentWritePayload,
            ServiceNowJsonSerializerContext.Default.ServiceNowEnvelopeServiceNowRecord,
            cancellationToken).ConfigureAwait(false);

        // A response without a result or sys_id counts as failure, since callers need the new
        // record's id.
        return envelope.Result?.SysId
            ?? throw new InvalidOperationException("ServiceNow create incident response did not include sys_id.");
    }

    public async Task<ServiceNowRecord> UpdateIncidentAsync(UpdateIncidentRequest request, CancellationToken cancellationToken = default)
    {
        var payload = new IncidentWritePayload
        {
            State = request.State,
            ShortDescription = request.ShortDescription,
            Description = request.Description,
            Urgency = request.Urgency,
            Impact = request.Impact,
        };

        var envelope = await PatchRecordAsync<IncidentWritePayload, ServiceNowEnvelope<ServiceNowRecord>>(
            $"/api/now/table/incident/{request.SysId}",
            payload,
            ServiceNowJsonSerializerContext.Default.IncidentWritePayload,
            ServiceNowJsonSerializerContext.Default.ServiceNowEnvelopeServiceNowRecord,
            cancellationToken).ConfigureAwait(false);

        // If the response has no result, this returns a record holding only the requested SysId
        // rather than failing.
        return envelope.Result ?? new ServiceNowRecord { SysId = request.SysId };
    }

    /// <summary>
    /// Builds a field match, so incident number ABC123 gives the query "number=ABC123".
    /// </summary>
    public Task<ServiceNowRecord?> GetIncidentByNumberAsync(string incidentNumber, CancellationToken cancellationToken = default)
        => GetIncidentByQueryAsync($"number={incidentNumber}", cancellationToken);

    public async Task<ServiceNowRecord?> GetIncidentByQueryAsync(string sysparmQuery, CancellationToken cancellationToken = default)
    {
        // The whole query is escaped as one value, so "number=ABC123" is sent as number%3DABC123.
        // sysparm_limit=1 asks for at most one row.
        var path = $"/api/now/table/incident?sysparm_query={Uri.EscapeDataString(sysparmQuery)}&sysparm_limit=1";
        using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        await response.EnsureServiceNowSuccessAsync(cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ServiceNowListEnvelope<ServiceNowRecord>>(
            ServiceNowJsonSerializerContext.Default.ServiceNowListEnvelopeServiceNowRecord,
            cancellationToken).ConfigureAwait(false);

        // Returns null both for an empty result list and for a null body.
        return envelope?.Result?.FirstOrDefault();
    }

    public async Task<string> CreateChangeRequestAsync(CreateChangeRequestRequest request, CancellationToken cancellationToken = default)
    {
        var payload = new ChangeWritePayload
        {
            ShortDescription = request.Title,
            Description = request.Description,
            Risk = request.Risk,
            Type = request.Type,
        };

        var envelope = await PostRecordAsync<ChangeWritePayload, ServiceNowEnvelope<ServiceNowChangeRecord>>(
            "/api/now/table/change_request",
            payload,
            ServiceNowJsonSerializerContext.Default.ChangeWritePayload,
            ServiceNowJsonSerializerContext.Default.ServiceNowEnvelopeServiceNowChangeRecord,
            cancellationToken).ConfigureAwait(false);

        // As with incidents, a missing sys_id throws instead of returning null.
        return envelope.Result?.SysId
            ?? throw new InvalidOperationException("ServiceNow create change request response did not include sys_id.");
    }

    public async Task<ServiceNowRecord> AddWorkNoteAsync(
        AddWorkNoteRequest request,
        CancellationToken cancellationToken = default)
    {
        var payload = new WorkNotePayload
        {
            WorkNotes = request.WorkNotes,
        };

        // Targets the incident table, so SysId must name an incident record.
        var envelope = await PatchRecordAsync<WorkNotePayload, ServiceNowEnvelope<ServiceNowRecord>>(
            $"/api/now/table/incident/{request.SysId}",
            payload,
            ServiceNowJsonSerializerContext.Default.WorkNotePayload,
            ServiceNowJsonSerializerContext.Default.ServiceNowEnvelopeServiceNowRecord,
            cancellationToken).ConfigureAwait(false);

        // Echoes the request when the response has no result, so callers such as the add-work-note
        // executor still get a sys_id.
        return envelope.Result ?? new ServiceNowRecord
        {
            SysId = request.SysId,
            WorkNotes = request.WorkNotes,
        };
    }

    public async Task<ServiceNowAttachmentRecord> UploadAttachmentAsync(
        UploadAttachmentRequest request,
        CancellationToken cancellationToken = default)
    {
        // Table name, record sys_id and file name are each escaped as query values. The body is
        // the raw file bytes, not JSON.
        var path = $"/api/now/attachment/file?table_name={Uri.EscapeDataString(request.TableName)}&table_sys_id={Uri.EscapeDataString(request.TableSysId)}&file_name={Uri.EscapeDataString(request.FileName)}";
        // Disposing StreamContent also disposes request.Content, so the caller's stream is closed
        // when this method ends.
        using var content = new StreamContent(request.Content);
        // MediaTypeHeaderValue throws FormatException for a malformed content type, before any
        // request is sent.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(request.ContentType);

        using var response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        await response.EnsureServiceNowSuccessAsync(cancellationToken).ConfigureAwait(false);

        var envelope = await response.Content.ReadFromJsonAsync<ServiceNowEnvelope<ServiceNowAttachmentRecord>>(
            ServiceNowJsonSerializerContext.Default.ServiceNowEnvelopeServiceNowAttachmentRecord,
            cancellationToken).ConfigureAwait(false);

        // Unlike the record helpers, a null envelope and a null result both end in the same
        // exception.
        return envelope?.Result ?? throw new InvalidOperationException("ServiceNow upload attachment response did not include result.");
    }

    /// <summary>
    /// Shared POST path: serialize, send, check the status, then deserialize. A JSON null body
    /// throws instead of returning null.
    /// </summary>
    private async Task<TEnvelope> PostRecordAsync<TPayload, TEnvelope>(
        string path,
        TPayload payload,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TPayload> payloadTypeInfo,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TEnvelope> envelopeTypeInfo,
        CancellationToken cancellationToken)
        where TEnvelope : class
    {
        using var content = JsonContent.Create(payload, payloadTypeInfo);
        using var response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        // The status check runs before the body is read, so error responses raise its exceptions
        // rather than deserialization errors.
        await response.EnsureServiceNowSuccessAsync(cancellationToken).ConfigureAwait(false);

        return await response.Content.ReadFromJsonAsync(envelopeTypeInfo, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("ServiceNow response body was empty.");
    }

    private async Task<TEnvelope> PatchRecordAsync<TPayload, TEnvelope>(
        string path,
        TPayload payload,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TPayload> payloadTypeInfo,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TEnvelope> envelopeTypeInfo,
        CancellationToken cancellationToken)
        where TEnvelope : class
    {
        using var content = JsonContent.Create(payload, payloadTypeInfo);
        // A hand-built request with HttpMethod.Patch goes through SendAsync. Disposing the request
        // also disposes its content.
        using var request = new HttpRequestMessage(HttpMethod.Patch, path)
        {
            Content = content,
        };

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await response.EnsureServiceNowSuccessAsync(cancellationToken).ConfigureAwait(false);

        // Same envelope handling as PostRecordAsync, so callers of both see one failure for an
        // empty body.
        return await response.Content.ReadFromJsonAsync(envelopeTypeInfo, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("ServiceNow response body was empty.");
    }
}
