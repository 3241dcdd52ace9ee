/*
 * Two immutable records for cloud session details and agent-provisioning credentials.
 */
using Microsoft.Extensions.Configuration;

namespace Dalsavik.Api.Services.Cloud;

public sealed record CloudSessionResult(string Token, string UserId, string CloudUrl);

public sealed record CloudProvisionResult(string ControlPlaneUrl, string AgentToken, string TokenId);
