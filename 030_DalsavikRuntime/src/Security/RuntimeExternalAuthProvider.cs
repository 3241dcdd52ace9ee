/*
 * Pairs an external sign-in provider's Id with its display Label.
 */
namespace Dalsavik.Runtime.Security;

public sealed class RuntimeExternalAuthProvider
{
   public string Id { get; init; } = "";

   public string Label { get; init; } = "";
}
