namespace MatterBridge.Transport.Bridges
{
	public sealed record MatterTransportOptions
	{
		/// <summary>
		/// Receive buffer size used when waiting for direct UDP replies.
		/// </summary>
		public int ReceiveBufferSize { get; init; } = 1280;
	}
}
