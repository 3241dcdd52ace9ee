/*
 * Where an ingress event came from, with fixed explicit numeric values.
 */
namespace Dalsavik.Core.Events;

public enum IngressSource
{
    Http = 0,
    Mqtt = 1,
    File = 2,
    Internal = 3
}
