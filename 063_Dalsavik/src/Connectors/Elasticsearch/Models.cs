/*
 * Defines request records for indexing and fetching one document, and the exceptions raised for
 * API errors and missing documents or indices. All three exceptions derive from
 * ElasticsearchException, so one catch block handles them together. The API exception also carries
 * an optional status code and error type.
 */
using System;
using System.Text.Json;

namespace Dalsavik.Connectors.Elasticsearch;

public sealed record IndexDocumentRequest
{
    public required string Index { get; init; }
    public string? Id { get; init; }
    public required JsonElement Document { get; init; }
}

public sealed record GetDocumentRequest
{
    public required string Index { get; init; }
    public required string Id { get; init; }
}

public sealed class ElasticsearchApiException(
    string message,
    int? statusCode = null,
    string? errorType = null)
    : ElasticsearchException(message)
{
    public int? StatusCode { get; } = statusCode;
    public string? ErrorType { get; } = errorType;
}

public sealed class ElasticsearchDocumentNotFoundException(string index, string id)
    : ElasticsearchException($"Document '{id}' was not found in index '{index}'.");

public sealed class ElasticsearchIndexNotFoundException(string index)
    : ElasticsearchException($"Index '{index}' was not found.");
