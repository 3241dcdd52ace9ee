using System.Text;
using System.Text.Json;
using Dalsavik.Core.Engine;
using Dalsavik.Stubs.AwsApi;
using Dalsavik.Tests.Engine;
using static Dalsavik.Tests.Connectors.AutomationTests;

namespace Dalsavik.Tests.Connectors;

/// <summary>aws.* against the AWS stand-in, reached through AWS_ENDPOINT_URL_&lt;SERVICE&gt;; keys are always set.</summary>
public sealed class AwsTests : IAsyncLifetime
{
    private readonly EngineHarness _h = new();
    /// <summary>
    /// Assigned in InitializeAsync, before any test runs.
    /// </summary>
    private AwsApiServer _aws = null!;

    public async Task InitializeAsync()
    {
        _aws = await AwsApiServer.StartAsync();
        // Every SDK client for these services is sent to the local server through its endpoint
        // variable, set before any run.
        foreach (var svc in new[] { "S3", "SQS", "SNS", "LAMBDA" }) Environment.SetEnvironmentVariable($"AWS_ENDPOINT_URL_{svc}", _aws.BaseUrl);
        // Keeps the SDK from probing EC2 instance metadata during credential lookup.
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
    }

    public async Task DisposeAsync()
    {
        // The endpoint variables are process-wide, so they are cleared to keep them out of other
        // test classes.
        foreach (var svc in new[] { "S3", "SQS", "SNS", "LAMBDA" }) Environment.SetEnvironmentVariable($"AWS_ENDPOINT_URL_{svc}", null);
        _h.Dispose();
        await _aws.DisposeAsync();
    }

    private static Dictionary<string, object?> At(string accessKey, params (string K, object? V)[] kv)
    {
        // Region and keys are always present; later pairs override them.
        var s = new Dictionary<string, object?> { ["region"] = "eu-west-1", ["accessKeyId"] = accessKey, ["secretAccessKey"] = "secret" };
        foreach (var (k, v) in kv) s[k] = v;
        return s;
    }

    [Fact]
    public async Task S3_sqs_sns_and_lambda_calls_reach_the_services()
    {
        // "double" returns n × 2, so payload n = 21 must come back as 42.
        _aws.Functions["double"] = p => new { result = p.GetProperty("n").GetInt32() * 2 };
        var ctx = await _h.RunAsync(EngineHarness.Chain(
            ("aws.s3PutObject", At("AKIDTEST", ("bucketName", "plant-logs"), ("key", "2026/12/run.json"), ("content", "{\"temp\":21}"), ("contentType", "application/json"))),
            ("aws.sqsSendMessage", At("AKIDTEST", ("queueUrl", "https://sqs.eu-west-1.amazonaws.com/123/alarms"), ("message", "pump down"), ("delaySeconds", "3"))),
            ("aws.snsPublish", At("AKIDTEST", ("topicArn", "arn:aws:sns:eu-west-1:123:ops"), ("message", "pump down"), ("subject", "Alarm"))),
            ("aws.lambdaInvoke", At("AKIDTEST", ("functionName", "double"), ("payload", "{\"n\":21}")))), new { });
        Assert.Equal(WorkflowRunState.Completed, ctx.State);
        // Objects are keyed "bucket/key".
        Assert.Equal("{\"temp\":21}", Encoding.UTF8.GetString(_aws.Objects["plant-logs/2026/12/run.json"].Body));
        Assert.Equal(("pump down", 3), (_aws.Messages.Single().Body, _aws.Messages.Single().Delay));
        Assert.False(string.IsNullOrEmpty(Out(ctx, "n2").GetProperty("MessageId").GetString()));
        Assert.Equal(("arn:aws:sns:eu-west-1:123:ops", "Alarm"), (_aws.Published.Single().TopicArn, _aws.Published.Single().Subject));
        Assert.False(string.IsNullOrEmpty(Out(ctx, "n3").GetProperty("messageId").GetString()));
        Assert.Equal(42, JsonDocument.Parse(Out(ctx, "n4").GetProperty("payload").GetString()!).RootElement.GetProperty("result").GetInt32());
    }

    [Fact]
    public async Task Refused_credentials_and_a_failing_function_fail()
    {
        // The server refuses AKIDWRONG, so nothing reaches the queue.
        var denied = await RunOnceAsync(_h, EngineHarness.Chain(("aws.sqsSendMessage",
            At("AKIDWRONG", ("queueUrl", "https://sqs.eu-west-1.amazonaws.com/123/alarms"), ("message", "x")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, denied.State);
        Assert.Empty(_aws.Messages);

        _aws.Functions["broken"] = _ => throw new InvalidOperationException("boom");
        var failed = await RunOnceAsync(_h, EngineHarness.Chain(("aws.lambdaInvoke", At("AKIDTEST", ("functionName", "broken")))), new { });
        Assert.Equal(WorkflowRunState.DeadLettered, failed.State);
        Assert.Contains("Lambda function returned an error", failed.ErrorMessage);
    }
}
