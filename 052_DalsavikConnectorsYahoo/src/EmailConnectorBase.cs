/*
 * Enumerations that name the inbound and outbound mail protocols and a message-priority filter.
 */
namespace Dalsavik.Connectors.Yahoo;

public enum EmailInboundProtocol { Imap, Pop3 }
public enum EmailOutboundProtocol { Smtp }
public enum EmailPriorityFilter { Any, High, Normal, Low }
