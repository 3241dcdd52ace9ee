/*
 * Two deployment scopes for templates: Cloud and OnPremOnly.
 */
namespace Dalsavik.Core.Templates;

public enum TemplateDeploymentScope
{
    Cloud,
    OnPremOnly,
}
