namespace MatterBridge.Discovery.Thread;

/// <summary>
/// DNS-SD TXT metadata provider for Thread / Matter mesh services.
/// </summary>
public sealed class DnsSdThreadMetadataProvider : MatterThreadTxtMetadataProvider
{
}
