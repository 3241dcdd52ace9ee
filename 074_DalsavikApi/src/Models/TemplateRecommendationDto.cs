/*
 * One recommended template sent to the chat client, with its match score and OnPremOnly and
 * CloudReady flags.
 */
namespace Dalsavik.Api.Models;

public class TemplateRecommendationDto
{
    public int    Id          { get; set; }
    public string Name        { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category    { get; set; } = string.Empty;
    public double Score       { get; set; }
    public bool   OnPremOnly  { get; set; }
    public bool   CloudReady  { get; set; }
}
