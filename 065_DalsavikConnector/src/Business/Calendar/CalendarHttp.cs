/*
 * Creates HttpClients over the shared handler with a 30-second timeout; disposing a client leaves
 * the handler alive.
 */
using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Business.Calendar;

internal static class CalendarHttp
{
  internal static HttpClient Create()
  {
    return new HttpClient(SharedHttpHandler.Instance, disposeHandler: false)
    {
      Timeout = TimeSpan.FromSeconds(30),
    };
  }
}
