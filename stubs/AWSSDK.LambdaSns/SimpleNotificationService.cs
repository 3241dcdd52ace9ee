// Stands in for the AWSSDK.SimpleNotificationService package (served only at v3, which conflicts
// with AWSSDK.Core 4): the Publish call the AWS connector (080) makes, as an SNS query-API POST.
using System.Net;
using System.Text;
using System.Xml.Linq;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Stand;
using Amazon.SimpleNotificationService.Model;

namespace Amazon.SimpleNotificationService
{
    public class AmazonSimpleNotificationServiceException : AmazonServiceException
    {
        public AmazonSimpleNotificationServiceException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public sealed class AmazonSimpleNotificationServiceClient : IDisposable
    {
        private readonly AwsQueryClient _client;
        public AmazonSimpleNotificationServiceClient(AWSCredentials credentials, RegionEndpoint region) => _client = new(credentials, region, "sns", "SNS");
        public AmazonSimpleNotificationServiceClient(RegionEndpoint region) => _client = new(null, region, "sns", "SNS");

        public async Task<PublishResponse> PublishAsync(PublishRequest request, CancellationToken cancellationToken = default)
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("Action", "Publish"), new("Version", "2010-03-31"), new("TopicArn", request.TopicArn ?? ""), new("Message", request.Message ?? ""),
            };
            if (!string.IsNullOrEmpty(request.Subject)) form.Add(new("Subject", request.Subject));
            var body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}")));
            using var resp = await _client.SendAsync(HttpMethod.Post, "", body, "application/x-www-form-urlencoded; charset=utf-8", null, cancellationToken);
            var xml = XDocument.Parse(await resp.Content.ReadAsStringAsync(cancellationToken));
            string? Find(string name) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            if (!resp.IsSuccessStatusCode)
                throw new AmazonSimpleNotificationServiceException(Find("Message") ?? resp.ReasonPhrase ?? "SNS error", Find("Code") ?? "", resp.StatusCode);
            return new PublishResponse { MessageId = Find("MessageId") };
        }

        public void Dispose() => _client.Dispose();
    }
}

namespace Amazon.SimpleNotificationService.Model
{
    /// <summary>
    /// Only TopicArn, Message and Subject exist; the SDK request also carries TargetArn,
    /// PhoneNumber and message attributes.
    /// </summary>
    public sealed class PublishRequest
    {
        public string? TopicArn { get; set; }
        public string? Message { get; set; }
        public string? Subject { get; set; }
    }

    public sealed class PublishResponse
    {
        public string? MessageId { get; set; }
    }
}
