using Dalsavik.Core.Connectors;

namespace Dalsavik.Connectors.Generic;

/// <summary>
/// Setting names must match the keys read by BuildReadOptions and BuildSendOptions. Defaults must
/// parse with GetBool and GetInt. Each access builds a new array.
/// </summary>
public static class EmailCapabilitySettings
{
    /// <summary>
    /// The keyword label says comma-separated, but the parser also splits on ';' and '|'. Max
    /// emails is clamped to 1..100 when read.
    /// </summary>
    public static SettingDefinition[] ReadOperation =>
    [
        new() { Name = "folder", Label = "Folder", Type = "text", DefaultValue = "INBOX" },
        new()
        {
            Name = "keywordFilter",
            Label = "Keyword filter (comma-separated)",
            Type = "text"
        },
        new() { Name = "matchAllKeywords", Label = "Match all keywords", Type = "toggle", DefaultValue = "false" },
        new()
        {
            Name = "priority",
            Label = "Priority filter",
            Type = "select",
            DefaultValue = "Any",
            Options =
            [
                new() { Value = "Any", Label = "Any" },
                new() { Value = "High", Label = "High" },
                new() { Value = "Normal", Label = "Normal" },
                new() { Value = "Low", Label = "Low" }
            ]
        },
        new() { Name = "maxCount", Label = "Max emails", Type = "number", DefaultValue = "10" },
        new() { Name = "unreadOnly", Label = "Unread only", Type = "toggle", DefaultValue = "false" },
        new() { Name = "markAsRead", Label = "Mark as read", Type = "toggle", DefaultValue = "false" },
        new() { Name = "since", Label = "Since (ISO date, optional)", Type = "text" }
    ];

    /// <summary>
    /// Any is left out because sending turns it into Normal. to and subject are the keys that
    /// Require enforces.
    /// </summary>
    public static SettingDefinition[] SendOperation =>
    [
        new() { Name = "to", Label = "To", Type = "text", Required = true },
        new() { Name = "cc", Label = "CC", Type = "text" },
        new() { Name = "bcc", Label = "BCC", Type = "text" },
        new() { Name = "from", Label = "From (optional)", Type = "text" },
        new() { Name = "subject", Label = "Subject", Type = "text", Required = true },
        new() { Name = "bodyText", Label = "Body (text)", Type = "textarea" },
        new() { Name = "bodyHtml", Label = "Body (HTML)", Type = "textarea" },
        new()
        {
            Name = "priority",
            Label = "Priority",
            Type = "select",
            DefaultValue = "Normal",
            Options =
            [
                new() { Value = "High", Label = "High" },
                new() { Value = "Normal", Label = "Normal" },
                new() { Value = "Low", Label = "Low" }
            ]
        }
    ];
}
