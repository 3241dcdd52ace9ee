namespace Dalsavik.Core.Connectors;

/// <summary>One setting of a capability, as the node editor shows it.</summary>
public class SettingDefinition
{
    public SettingDefinition() { }

    /// <summary>
    /// The parameter names match the property names, so assignments need "this.". Type has no
    /// default here, while the parameterless constructor leaves it "text".
    /// </summary>
    public SettingDefinition(string Name, string Label, string Type, string? DefaultValue = null,
        string? Placeholder = null, bool IsSecret = false, string? HelpText = null, bool Required = false)
    {
        this.Name = Name;
        this.Label = Label;
        this.Type = Type;
        this.DefaultValue = DefaultValue;
        this.Placeholder = Placeholder;
        this.IsSecret = IsSecret;
        this.HelpText = HelpText;
        this.Required = Required;
    }

    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// "text" is used when the type is never set.
    /// </summary>
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
    public string? DefaultValue { get; set; }
    public string? Placeholder { get; set; }
    /// <summary>
    /// Options stays null, not empty, unless assigned; neither constructor sets it.
    /// </summary>
    public List<SettingOption>? Options { get; set; }
    public bool IsSecret { get; set; }
    /// <summary>Same flag as <see cref="IsSecret"/>: the value is encrypted and masked.</summary>
    public bool IsSensitive { get => IsSecret; set => IsSecret = value; }
    public string? HelpText { get; set; }
    public string? Description { get; set; }
    public bool RuntimeConfigurable { get; set; }
    public string? Group { get; set; }
    public Dictionary<string, string>? VisibleWhen { get; set; }
    public string? ActionCapability { get; set; }
    public string? ActionLabel { get; set; }
    public Dictionary<string, string>? ActionVisibleWhen { get; set; }
}

/// <summary>One choice of a select setting.</summary>
public class SettingOption
{
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
