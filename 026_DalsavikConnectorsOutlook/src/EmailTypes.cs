/*
 * Defines the inbound and outbound protocol choices and priority levels used by these email
 * connectors.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;

namespace Dalsavik.Connectors.Outlook;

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
