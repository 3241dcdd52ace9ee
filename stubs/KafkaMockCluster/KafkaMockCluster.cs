// Stand-in for a Kafka broker, used by the Kafka connector (048): Debian has no Kafka server, so this starts
// librdkafka's built-in mock cluster (test.mock.num.brokers, shipped in the served librdkafka.redist), which
// speaks the Kafka wire protocol on 127.0.0.1 and serves produce, consume and consumer groups with topics
// created on first use. It does not serve CreateTopics (the admin call waits for a controller and fails).
// The cluster lives as long as this object; BootstrapServers is its listener address.
using Confluent.Kafka;

namespace Dalsavik.Stubs.KafkaMockCluster;

public sealed class KafkaMockCluster : IDisposable
{
    private readonly IProducer<Null, Null> _owner;
    public string BootstrapServers { get; }

    public KafkaMockCluster(int brokers = 1)
    {
        var config = new ProducerConfig { BootstrapServers = "127.0.0.1:1" }; // replaced by the mock cluster's own listeners
        config.Set("test.mock.num.brokers", brokers.ToString());
        _owner = new ProducerBuilder<Null, Null>(config).Build();
        using var admin = new DependentAdminClientBuilder(_owner.Handle).Build();
        var meta = admin.GetMetadata(TimeSpan.FromSeconds(10));
        BootstrapServers = string.Join(",", meta.Brokers.Select(b => $"{b.Host}:{b.Port}"));
    }

    public void Dispose() => _owner.Dispose();
}
