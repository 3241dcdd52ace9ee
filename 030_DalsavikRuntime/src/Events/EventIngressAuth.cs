/*
 * Decides per request whether an ingress caller may post events. The token list is rebuilt on
 * every call from configuration, the heartbeat config and the session store, so a changed session
 * token takes effect at once. A caller presents its token either in X-Agent-Token or in a Bearer
 * Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Dalsavik.Core.Engine;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Events;

/// <summary>
/// Authenticates ingress requests against the configured ingress token and the agent's heartbeat and
/// session tokens; when no token is known, only loopback callers are accepted.
/// </summary>
public sealed class EventIngressAuth
{
    private readonly AgentHeartbeatConfig _heartbeatConfig;
    private readonly AgentSessionStore _agentSessions;
    private readonly IConfiguration _configuration;
    private readonly bool _enabled;

    public EventIngressAuth(
        AgentHeartbeatConfig heartbeatConfig,
        AgentSessionStore agentSessions,
        IConfiguration configuration)
    {
        _heartbeatConfig = heartbeatConfig;
        _agentSessions = agentSessions;
        _configuration = configuration;
        // Any value other than "false" in any casing, including a missing key, leaves ingress
        // enabled.
        _enabled = !string.Equals(configuration["Runtime:EventIngressEnabled"], "false", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsEnabled => _enabled;

    public bool IsAuthorized(HttpContext context)
    {
        if (!_enabled)
            return false;

        var accepted = GetAcceptedTokens();
        // Once any token is known, loopback callers must present one too; the loopback fallback
        // applies only when the list is empty.
        if (accepted.Count > 0)
        {
            var headerToken = context.Request.Headers["X-Agent-Token"].FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(headerToken) && accepted.Any(token => ConstantTimeEquals(headerToken, token)))
                return true;

            var authHeader = context.Request.Headers.Authorization.ToString();
            var bearer = BearerAuthHelper.TryExtractBearerToken(authHeader);
            if (bearer != null && accepted.Any(token => ConstantTimeEquals(bearer, token)))
                return true;

            return false;
        }

        return IsLoopback(context.Connection.RemoteIpAddress);
    }

    private IReadOnlyList<string> GetAcceptedTokens()
    {
        var tokens = new List<string>();
        TryAddToken(tokens, _configuration["Runtime:EventIngressToken"]);
        TryAddToken(tokens, _heartbeatConfig.AgentToken);
        TryAddToken(tokens, _agentSessions.Token);
        return tokens;
    }

    /// <summary>
    /// Blank values are ignored and values are trimmed; a token equal to one already listed is
    /// added only once.
    /// </summary>
    private static void TryAddToken(List<string> tokens, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        var trimmed = value.Trim();
        if (tokens.Any(existing => ConstantTimeEquals(existing, trimmed)))
            return;

        tokens.Add(trimmed);
    }

    private static bool IsLoopback(IPAddress? address)
    {
        if (address == null)
            return false;

        if (IPAddress.IsLoopback(address))
            return true;

        // Covers IPv4 loopback carried over an IPv6 socket, such as ::ffff:127.0.0.1.
        return address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4());
    }

    /// <summary>
    /// Folds the length difference and every character difference into diff, so the result is true
    /// only when the lengths and all characters match; "abc" against "abd" leaves 'c'^'d' set and
    /// returns false.
    /// </summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        var diff = a.Length ^ b.Length;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            diff |= a[i] ^ b[i];
        return diff == 0;
    }
}
