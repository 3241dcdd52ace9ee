using Dalsavik.Api.Data;
using Dalsavik.MachineLearning.Chat;
using Dalsavik.MachineLearning.Chat.Ai;
using Dalsavik.MachineLearning.Chat.Deployment;
using Dalsavik.MachineLearning.Chat.Models;
using Dalsavik.MachineLearning.Chat.Templates;
using Dalsavik.Tests.Engine;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavik.Tests.Chat;

/// <summary>
/// The Workflow AI chat as the Api wires it: AddDalsavikApiServices (094), the
/// Api data stores (091) and the on-prem deployment profile (068), over the engine harness. No model file.
/// </summary>
public sealed class ChatAssistantTests : IDisposable
{
    /// <summary>
    /// Each test gets its own harness and service provider, so sessions and stores are never shared
    /// between tests.
    /// </summary>
    private readonly EngineHarness _h;

    public ChatAssistantTests()
    {
        // The models directory is a fresh temp path that is never created, so no model file can be
        // found. Downloads are off, so the bootstrapper cannot fetch one either; the status test
        // depends on both settings.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["WorkflowAi:ModelsDirectory"] = Path.Combine(Path.GetTempPath(), "dalsavik-no-ai-" + Guid.NewGuid().ToString("N")),
            ["WorkflowAi:AllowBootstrapDownload"] = "false",
        }).Build();
        // Registration order follows the Api: data stores and the deployment profile first, then
        // the Api services that consume them.
        _h = new EngineHarness(services =>
        {
            services.AddDalsavikApiData();
            services.AddSingleton<Dalsavik.Core.Deployment.IDeploymentProfile, Dalsavik.Core.Deployment.OnPremDeploymentProfile>();
            Dalsavik.Api.Services.ApiServicesServiceCollectionExtensions.AddDalsavikApiServices(services, configuration);
        });
    }

    public void Dispose() => _h.Dispose();

    private T Get<T>() where T : notnull => _h.Services.GetRequiredService<T>();

    [Fact]
    public async Task Request_is_asked_for_its_slots_and_the_confirmation_builds_a_graph_that_validates()
    {
        var chat = Get<ConversationManager>();
        var session = new ConversationSession();

        // The first message names the trigger port and the threshold but no URL, so the webhook
        // URL is the first slot asked for.
        var first = await chat.ProcessMessageAsync("monitor temperature on COM3 and send a webhook when above 30", session);
        var second = await chat.ProcessMessageAsync("http://127.0.0.1:9000/hook", session);
        // This answers the output question and sets OutputType to "http". From here the session is
        // ready, so the reply carries a graph preview.
        var preview = await chat.ProcessMessageAsync("send HTTP webhook", session);
        var confirm = await chat.ProcessMessageAsync("Yes, generate it", session);

        Assert.Equal("webhook_url", first.MissingSlot);
        Assert.Equal("output_destination", second.MissingSlot);
        Assert.True(preview.ReadyToGenerate && confirm.ReadyToGenerate);
        Assert.Equal(("http://127.0.0.1:9000/hook", "http"), (session.Slots.WebhookUrl, session.Slots.OutputType));
        // One turn is counted per ProcessMessageAsync call: four messages give four turns.
        Assert.Equal(4, session.TurnCount);
        Assert.Contains("WebhookUrl", ConversationManager.GetFilledSlotNames(session.Slots));

        // What the Api's ChatController does on a confirmed message.
        Assert.True(session.IntentConfidence >= 0.7f && session.IsComplete, $"confidence {session.IntentConfidence}");
        var guard = Get<WorkflowDeploymentGuard>();
        Assert.False(guard.ValidateSlots(session.Slots).IsBlocked);
        var graph = Get<WorkflowGraphBuilder>().Build(session);
        Assert.False(guard.ValidateGraph(graph).IsBlocked);
        // The preview's node types must equal the built graph's adaptor ids in the same order, so
        // what the user confirmed is what gets built.
        Assert.Equal(preview.GraphPreview!.Nodes.Select(n => n.Type), graph.Nodes.Select(n => n.Data.AdaptorId));
        Assert.Contains(graph.Nodes, n => n.Data.AdaptorId == "http.postRequest");
        // A linear chain: n nodes joined by n - 1 edges, for example 4 nodes and 3 edges.
        Assert.Equal(graph.Nodes.Count - 1, graph.Edges.Count);
    }

    /// <summary>
    /// Slots the language model would have extracted are set beforehand; the answer must land in
    /// the property that the slot's check reads, so the question is not asked again.
    /// </summary>
    [Theory]
    [InlineData(IntentLabel.ConditionalLogic, "threshold_value", "OutputType=email", "30", "ConditionValue=30")]
    [InlineData(IntentLabel.SendNotification, "hubspot_contact_email", "OutputType=hubspotContact", "lead@example.com", "HubSpotEmail=lead@example.com")]
    [InlineData(IntentLabel.SendNotification, "aws_lambda_function", "OutputType=awsLambdaInvoke", "process-webhook", "AwsLambdaFunctionName=process-webhook")]
    [InlineData(IntentLabel.SaveToDatabase, "stripe_webhook_secret", "OutputType=email;TriggerType=stripeWebhook", "whsec_1", "StripeWebhookSigningSecret=whsec_1")]
    [InlineData(IntentLabel.SaveToDatabase, "lorawan_device", "OutputType=lorawanDownlink", "sensor-01", "LoRaWanDeviceId=sensor-01")]
    [InlineData(IntentLabel.SaveToDatabase, "geo_point", "OutputType=email;GeoOperation=geofence", "44.4268, 26.1025", "GeoLat=44.4268;GeoLon=26.1025")]
    [InlineData(IntentLabel.SaveToDatabase, "geo_center", "OutputType=email;GeoOperation=geofence;GeoLat=1;GeoLon=2", "51.5074, -0.1278", "GeoCenterLat=51.5074;GeoCenterLon=-0.1278")]
    [InlineData(IntentLabel.SaveToDatabase, "geo_coordinates", "OutputType=email;GeoOperation=distance;SlaOperation=startTimer", "44.4268,26.1025 and 44.4378,26.0979", "GeoLat1=44.4268;GeoLon1=26.1025;GeoLat2=44.4378;GeoLon2=26.0979")]
    public async Task Slot_answer_fills_the_property_its_check_reads(IntentLabel intent, string slot, string given, string answer, string expected)
    {
        // Splits "A=1;B=2" into (A, "1") and (B, "2") at the first '=' of each part. Values may
        // not contain ';', and a part without '=' throws.
        static IEnumerable<(string Name, string Value)> Pairs(string text) =>
            text.Split(';').Select(p => (p[..p.IndexOf('=')], p[(p.IndexOf('=') + 1)..]));
        // The session starts mid-fill with the intent already detected at full confidence, so the
        // next message is taken as a slot answer.
        var session = new ConversationSession { DetectedIntent = intent, IntentConfidence = 1f, State = ConversationState.FillingSlots };
        foreach (var (name, value) in Pairs(given))
            typeof(WorkflowSlots).GetProperty(name)!.SetValue(session.Slots, value);
        // Missing slots are recomputed after the presets; otherwise the list would not reflect
        // them.
        Get<SlotFiller>().RefreshMissingSlots(session.Slots, intent);
        // Precondition: the slot under test must be the one asked for first, or the answer would
        // go to a different question.
        Assert.Equal(slot, session.Slots.MissingRequiredSlots.FirstOrDefault());

        var reply = await Get<ConversationManager>().ProcessMessageAsync(answer, session);

        // The reply may ask for another slot, just not the same one again.
        Assert.NotEqual(slot, reply.MissingSlot);
        foreach (var (name, value) in Pairs(expected))
            Assert.Equal(value, typeof(WorkflowSlots).GetProperty(name)!.GetValue(session.Slots));
    }

    [Fact]
    public async Task Schedule_answer_that_is_no_schedule_gets_the_question_again()
    {
        var chat = Get<ConversationManager>();
        var session = new ConversationSession();

        var first = await chat.ProcessMessageAsync("Run a task on a schedule", session);
        var again = await chat.ProcessMessageAsync("go", session);
        // A standard five-field cron expression: 09:00 on days 1-5 of the week.
        var next = await chat.ProcessMessageAsync("0 9 * * 1-5", session);

        Assert.Equal(("schedule", "schedule"), (first.MissingSlot, again.MissingSlot));
        // An unusable answer repeats the same question verbatim and leaves the slot empty.
        Assert.Equal(first.Message, again.Message);
        Assert.Equal("output_destination", next.MissingSlot);
        Assert.Equal("0 9 * * 1-5", session.Slots.CronExpression);
    }

    [Fact]
    public async Task Help_question_is_answered_from_the_knowledge_base()
    {
        var reply = await Get<ConversationManager>().ProcessMessageAsync("what is modbus?", new ConversationSession());

        Assert.True(reply.IsInformational);
        Assert.Contains("Modbus TCP", reply.Message);
    }

    [Fact]
    public async Task Template_request_gets_recommendations()
    {
        var session = new ConversationSession();
        var reply = await Get<ConversationManager>().ProcessMessageAsync("find a template for routing files by type", session);

        Assert.NotEmpty(reply.RecommendedTemplates);
        // The session keeps the recommended ids in reply order, so later turns can refer to them.
        Assert.Equal(reply.RecommendedTemplates.Select(t => t.Id), session.LastRecommendedTemplateIds);
    }

    [Fact]
    public async Task Ai_status_reports_no_model_and_bootstrap_without_downloads_fails()
    {
        // Both results come from the constructor's configuration: an empty models path and
        // downloads disabled.
        var status = Get<IStudioLanguageModel>().GetStatus();
        var bootstrap = await Get<WorkflowAiBootstrapper>().EnsureDefaultModelAsync();

        Assert.False(status.Available);
        Assert.StartsWith("No Workflow AI model file", status.Message);
        Assert.False(bootstrap.Success);
        Assert.Contains("AllowBootstrapDownload=false", bootstrap.Error);
    }
}
