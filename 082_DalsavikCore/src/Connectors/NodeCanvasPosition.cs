namespace Dalsavik.Core.Connectors;

/// <summary>Persisted canvas position for a logic node in the designer.</summary>
public class NodeCanvasPosition
{
    /// <summary>
    /// Designer canvas coordinates, stored as given.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
}
