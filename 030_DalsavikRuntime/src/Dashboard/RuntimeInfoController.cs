/*
 * Reports the dashboard's listening port to callers as JSON, with loopback URLs for the dashboard
 * and for its login page.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalsavik.Runtime.Security;

namespace Dalsavik.Runtime.Dashboard;

[Route("")]
public sealed class RuntimeInfoController(
	RuntimeEndpointInfo endpoints,
	RuntimeDashboardAuthConfig auth) : ControllerBase
{
	[HttpGet("api/runtime/info")]
	public IActionResult Info()
	{
		int port = endpoints.DashboardPort;
		// The first-run login path is used only when password auth is on; otherwise the login URL
		// is the dashboard root.
		string loginPath = auth.Enabled ? "/login?firstRun=1" : "/";
		string localBase = $"http://127.0.0.1:{port}";
		return Ok(new
		{
			dashboardPort = port,
			preferredDashboardPort = endpoints.PreferredDashboardPort,
			usedFallback = endpoints.UsedFallback,
			passwordSet = auth.Enabled,
			dashboardUrl = localBase + "/",
			loginUrl = localBase + loginPath
		});
	}
}
