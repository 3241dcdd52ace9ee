/*
 * Enumerations for inbound and outbound mail protocols and a message-priority filter.
 */
namespace Dalsavik.Connectors.Generic;

public enum EmailInboundProtocol
{
    Imap,
    Pop3
}

public enum EmailOutboundProtocol
{
    Smtp
}

public enum EmailPriorityFilter
{
    Any,
    High,
    Normal,
    Low
}
