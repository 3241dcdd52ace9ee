/*
 * Trains and serves an ML.NET multiclass text classifier that turns a free-text workflow request
 * into an intent label and a confidence score. On first use, EnsureModel decides between two
 * paths. If the zip under the user's local application data exists and its sibling version marker
 * matches the version in code, it loads that model. Otherwise it trains a new model from a
 * built-in list of labelled example sentences, saves it, and writes the marker. Train forces that
 * retrain at any time. Classify triggers setup if needed, runs one prediction, and converts the
 * predicted label string into an IntentLabel with the highest class score as confidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML;
using Microsoft.ML.Data;
using Dalsavik.MachineLearning.Chat.Models;

namespace Dalsavik.MachineLearning.Chat
{
  /// <summary>
  /// Each instance owns its own MLContext and prediction engine. ModelPath is static, so every
  /// instance in every process reads and writes the same zip file and the same version marker. Two
  /// instances that both retrain will overwrite each other's saved model with an equivalent one
  /// built from the same data. The shared engine field is only assigned and used while _engineLock
  /// is held, apart from the unlocked null check at the top of Classify.
  /// </summary>
  public class IntentClassifier
  {
    /// <summary>
    /// The fixed seed makes ML.NET's random choices repeatable, such as the example shuffling done
    /// by the SDCA trainer. Training on the same example list therefore produces the same model and
    /// the same scores from run to run. This context is reused for loading, fitting, saving and
    /// creating prediction engines, so every model this class handles comes from one context.
    /// </summary>
    private readonly MLContext _ml = new MLContext( seed: 42 );
    /// <summary>
    /// Stays null until EnsureModel or Train completes successfully. ML.NET's PredictionEngine is
    /// not thread-safe, so every Predict call on it is made inside _engineLock. Train replaces the
    /// reference under the same lock, so a prediction never sees a half-built engine. Once set by
    /// this class it is never set back to null.
    /// </summary>
    private PredictionEngine<IntentInput, IntentPrediction>? _engine;
    /// <summary>
    /// This single lock serialises three things: loading or training in EnsureModel, retraining in
    /// Train, and each Predict call in Classify. While a training run holds it, Classify calls on
    /// other threads block until the new engine is in place. The object is private, so no outside
    /// code can take it and cause unexpected waits.
    /// </summary>
    private readonly object _engineLock = new object();

    /// <summary>
    /// The resulting file sits at LocalApplicationData/Dalsavik/models/intent_classifier.zip. The
    /// version marker sits next to it, with ".version" appended to this full path.
    /// </summary>
    private static readonly string ModelPath = Path.Combine(
      Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
      "Dalsavik", "models", "intent_classifier.zip" );

    // Any change to GetTrainingData should bump this so existing persisted
    // models are retrained on next startup instead of loading stale data.
    private const string ModelVersion = "2.6";

    /// <summary>
    /// Makes sure a usable engine exists, loading the persisted model when it is current and
    /// training one otherwise. After the first successful call, later calls take the early return
    /// and do no file access at all. Classify calls this lazily, so calling it up front only moves
    /// the first load or training cost to a time of the caller's choosing.
    /// </summary>
    public void EnsureModel()
    {
      // Holding the lock for the whole check-load-or-train sequence means two threads arriving at
      // once cannot both train. The second thread waits, then sees the engine the first one built.
      lock( _engineLock )
      {
        // The check is repeated here because Classify tests _engine without the lock. A thread
        // that saw null there may arrive after another thread has already finished setup, and this
        // return stops it from loading or training a second time.
        if( _engine != null ) return;
        // With the default path this is the zip path plus ".version", for example
        // ".../Dalsavik/models/intent_classifier.zip.version". The file holds only the version
        // text written after a successful training.
        string marker = ModelPath + ".version";
        // The marker is read only if it exists, because && short-circuits. Its content is trimmed
        // and compared ordinally against ModelVersion. A file containing "2.6" followed by a
        // newline counts as fresh. Contents of "2.60", "2.5", " 2.6x" or an empty file do not, and
        // a missing marker is never fresh. Any mismatch sends the code down the retraining path
        // below.
        bool fresh = File.Exists( marker ) && string.Equals( File.ReadAllText( marker ).Trim(), ModelVersion, StringComparison.Ordinal );
        // Both conditions are required. A fresh marker whose zip has been deleted still leads to
        // retraining. A zip with a missing or outdated marker is ignored and later overwritten by
        // TrainInternal's save.
        if( File.Exists( ModelPath ) && fresh )
        {
          // Loading restores the whole fitted chain, including the label-to-key mapping, the text
          // featurizer, the SDCA model and the key-to-string mapping. Predictions from a loaded
          // model therefore match those of the model that was saved. The stored input schema is
          // discarded with out _, because the engine below is typed by IntentInput anyway.
          ITransformer model = _ml.Model.Load( ModelPath, out _ );
          // The engine is built from the loaded transformer, and the method then returns. The
          // marker is not rewritten on this path because it already matched.
          _engine = _ml.Model.CreatePredictionEngine<IntentInput, IntentPrediction>( model );
          return;
        }
        // Reached when no engine exists yet and the saved model is missing or stale. TrainInternal
        // fits the model, tries to save it and sets _engine. If it throws, the marker below is
        // never written, and a later call starts over.
        TrainInternal();
        // The marker is written only after training returned normally, which ties the version text
        // to a completed training run. Write failures are swallowed: the in-memory engine keeps
        // serving this process, and the next process finds a missing or stale marker and trains
        // again.
        try { File.WriteAllText( marker, ModelVersion ); } catch { }
      }
    }

    /// <summary>
    /// Forces a retrain even when an engine already exists, replacing the current engine with one
    /// fitted on the current example list. Unlike EnsureModel, it does not read or write the
    /// version marker. The marker left by the last EnsureModel still decides whether the next
    /// process loads the zip this call saved.
    /// </summary>
    public void Train()
    {
      // Taking the lock waits for any in-flight Predict or EnsureModel to finish. The engine swap
      // inside TrainInternal therefore never happens in the middle of a prediction.
      lock( _engineLock )
      {
        // This runs the same fit, save and engine-creation sequence as EnsureModel's retraining
        // path, without the freshness check and without the marker write.
        TrainInternal();
      }
    }

    /// <summary>
    /// Callers must already hold _engineLock; both callers do. The steps run in a fixed order:
    /// build the data, fit, try to persist, then create the engine. _engine is assigned last, so an
    /// exception during fitting leaves any earlier engine untouched and still usable.
    /// </summary>
    private void TrainInternal()
    {
      // GetTrainingData builds a new array on each call, so every training run sees the full
      // current list of labelled sentences in its written order.
      IEnumerable<IntentInput> data = GetTrainingData();
      // LoadFromEnumerable exposes the sequence as an IDataView whose columns come from
      // IntentInput's members, including Text and Label. The backing array can be enumerated more
      // than once during fitting without being rebuilt.
      IDataView dataView = _ml.Data.LoadFromEnumerable( data );

      // The pipeline runs in four stages. MapValueToKey turns each distinct Label string into a
      // key value, numbered by first appearance. FeaturizeText normalises the Text column and
      // turns its word and character n-grams into the numeric Features vector. SdcaMaximumEntropy
      // reads the default Label and Features columns and produces a Score vector with one
      // probability per class, plus a PredictedLabel key. MapKeyToValue then turns that key back
      // into the original label string, which Classify parses into the enum.
      IEstimator<ITransformer> pipeline = _ml.Transforms.Conversion
        .MapValueToKey( "Label", "Label" )
        .Append( _ml.Transforms.Text.FeaturizeText( "Features", "Text" ) )
        .Append( _ml.MulticlassClassification.Trainers.SdcaMaximumEntropy() )
        .Append( _ml.Transforms.Conversion.MapKeyToValue( "PredictedLabel" ) );

      // Fit enumerates the examples, builds the label key mapping and the n-gram vocabulary, and
      // trains the SDCA weights, all in memory. This runs while _engineLock is held, so concurrent
      // Classify calls wait for the whole training time.
      ITransformer trained = pipeline.Fit( dataView );

      // Persist so subsequent processes skip the retrain.
      try
      {
        // GetDirectoryName yields the models folder inside the local application data path. The
        // null-or-empty guard covers a path that has no directory part.
        string? dir = Path.GetDirectoryName( ModelPath );
        // CreateDirectory creates every missing level of the path and does nothing when the folder
        // already exists. A first run on a new machine can therefore save without any setup.
        if( !string.IsNullOrEmpty( dir ) ) Directory.CreateDirectory( dir );
        // Save writes the trained chain together with the input schema into the zip, replacing any
        // existing file. This is the same format that Model.Load in EnsureModel reads back.
        _ml.Model.Save( trained, dataView.Schema, ModelPath );
      }
      catch { /* persistence failure shouldn't break startup */ }

      // The engine is built from the in-memory trained transformer, not from the saved file.
      // Classification therefore works even when the save above failed and was swallowed.
      _engine = _ml.Model.CreatePredictionEngine<IntentInput, IntentPrediction>( trained );
    }

    /// <summary>
    /// Returns the predicted intent for one request. The result carries the parsed label, the top
    /// class probability as confidence, and the input text unchanged. For example, if the scores
    /// come out as 0.05, 0.80 and 0.15, Confidence is 0.80 and Label is the enum member named by
    /// the class that scored 0.80. The first call pays for loading or training.
    /// </summary>
    public WorkflowIntent Classify( string text )
    {
      // This null check is done without the lock, so two threads can both see null and both call
      // EnsureModel. EnsureModel's locked recheck lets only the first one load or train; the
      // second returns as soon as it gets the lock.
      if( _engine == null ) EnsureModel();
      // Declared outside the lock so that only the Predict call itself runs under _engineLock. The
      // score and label processing below happens without blocking other threads.
      IntentPrediction prediction;
      // The lock is needed because the shared PredictionEngine is not thread-safe. It also makes
      // this call wait while Train is replacing the engine.
      lock( _engineLock )
      {
        // Only Text is set, because the label column is not needed at prediction time. The
        // null-forgiving operator relies on EnsureModel having either set _engine or thrown.
        prediction = _engine!.Predict( new IntentInput { Text = text } );
      }
      // Score holds one probability per class, in key order, and its largest entry is the
      // probability of the predicted class. For example, scores 0.10, 0.70 and 0.20 give 0.70. Max
      // throws on an empty sequence, so an empty vector yields 0f instead.
      float maxScore = prediction.Score.Length > 0 ? prediction.Score.Max() : 0f;

      // Initialised through the out parameter of TryParse below, which assigns it on both success
      // and failure.
      IntentLabel label;
      // TryParse with this overload is case-sensitive. It also accepts numeric strings, so "3"
      // would map to the member with value 3. When the string matches no member name, or is null,
      // label becomes default(IntentLabel), the value 0. The boolean result is ignored, so that
      // fallback happens silently while Confidence still reports the model's probability.
      Enum.TryParse( prediction.PredictedLabel, out label );

      // No threshold is applied here. Even a low top probability, such as 0.2 spread across many
      // classes, is returned as a label, and callers decide what to do with the Confidence value.
      return new WorkflowIntent
      {
        Label = label,
        Confidence = maxScore,
        OriginalText = text
      };
    }

    /// <summary>
    /// Supplies the labelled sentences that TrainInternal fits on, in English and Romanian. The
    /// comment headings only group examples by topic; the Label string alone decides each
    /// sentence's class, and several headings hold sentences with other labels. Each distinct Label
    /// becomes one class. Classify can only turn it into an enum value if it exactly matches an
    /// IntentLabel member name. A sentence that appears twice is counted twice, which gives it more
    /// weight. Adding sentences to a class pulls similar wording toward that label, and its share
    /// of the examples affects its prior.
    /// </summary>
    private IEnumerable<IntentInput> GetTrainingData() => new[]
    {
      // MonitorDevice (serial, Modbus, OPC UA, BACnet)
      new IntentInput { Text = "monitor temperature sensor on COM3", Label = "MonitorDevice" },
      new IntentInput { Text = "watch humidity levels from serial port", Label = "MonitorDevice" },
      new IntentInput { Text = "alert me when pressure exceeds 100", Label = "MonitorDevice" },
      new IntentInput { Text = "read sensor data every 5 seconds", Label = "MonitorDevice" },
      new IntentInput { Text = "track values from my Arduino", Label = "MonitorDevice" },
      new IntentInput { Text = "poll COM4 for temperature readings", Label = "MonitorDevice" },
      new IntentInput { Text = "continuously read from serial device", Label = "MonitorDevice" },
      new IntentInput { Text = "monitor my sensor and notify on change", Label = "MonitorDevice" },
      new IntentInput { Text = "watch COM port for incoming data", Label = "MonitorDevice" },
      new IntentInput { Text = "alert when device value drops below threshold", Label = "MonitorDevice" },
      new IntentInput { Text = "read from hardware sensor every minute", Label = "MonitorDevice" },
      new IntentInput { Text = "detect spikes in sensor output", Label = "MonitorDevice" },
      new IntentInput { Text = "I want to monitor a device connected to my PC", Label = "MonitorDevice" },
      new IntentInput { Text = "keep track of readings from my sensor", Label = "MonitorDevice" },
      new IntentInput { Text = "observe serial port data and react to changes", Label = "MonitorDevice" },
      new IntentInput { Text = "watch for anomalies in sensor readings", Label = "MonitorDevice" },
      new IntentInput { Text = "I have a temperature sensor I want to log", Label = "MonitorDevice" },
      new IntentInput { Text = "notify me if sensor value exceeds limit", Label = "MonitorDevice" },
      new IntentInput { Text = "log serial device output continuously", Label = "MonitorDevice" },
      new IntentInput { Text = "poll my Arduino every 10 seconds", Label = "MonitorDevice" },
      new IntentInput { Text = "read holding registers from PLC at 192.168.1.10 via modbus tcp", Label = "MonitorDevice" },
      new IntentInput { Text = "monitor modbus device on port 502 every minute", Label = "MonitorDevice" },
      new IntentInput { Text = "poll modbus tcp registers from industrial gateway", Label = "MonitorDevice" },
      new IntentInput { Text = "read coils from plc using modbus", Label = "MonitorDevice" },
      new IntentInput { Text = "write single register to modbus plc", Label = "MonitorDevice" },
      new IntentInput { Text = "log modbus input registers to database", Label = "MonitorDevice" },
      new IntentInput { Text = "citeste registre modbus de la plc", Label = "MonitorDevice" },
      new IntentInput { Text = "read opc ua tag ns=2;s=Temperature from opc.tcp://192.168.1.10:4840", Label = "MonitorDevice" },
      new IntentInput { Text = "monitor opc ua server every minute", Label = "MonitorDevice" },
      new IntentInput { Text = "write setpoint to opc ua node on scada server", Label = "MonitorDevice" },
      new IntentInput { Text = "browse opc ua nodes on kepserver", Label = "MonitorDevice" },
      new IntentInput { Text = "read bacnet analog input 0 from 192.168.1.50", Label = "MonitorDevice" },
      new IntentInput { Text = "poll bacnet present value every minute", Label = "MonitorDevice" },
      new IntentInput { Text = "write bacnet analog output setpoint to 22.5", Label = "MonitorDevice" },
      new IntentInput { Text = "citeste bacnet analog input de pe controller", Label = "MonitorDevice" },

      // GraphQL / gRPC / signing / circuit breaker / serial buses
      new IntentInput { Text = "run graphql query users from https://api.example.com/graphql", Label = "DataTransform" },
      new IntentInput { Text = "execute graphql mutation createOrder every hour", Label = "SaveToDatabase" },
      new IntentInput { Text = "query gql endpoint and save results to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "interogheaza graphql si salveaza in baza de date", Label = "SaveToDatabase" },
      new IntentInput { Text = "call grpc GetUser on localhost:50051", Label = "DataTransform" },
      new IntentInput { Text = "invoke grpc OrderService.CreateOrder every hour", Label = "SaveToDatabase" },
      new IntentInput { Text = "grpc call UserService.GetProfile and save to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "apeleaza grpc si salveaza raspunsul in baza de date", Label = "SaveToDatabase" },
      new IntentInput { Text = "when grpc stream message arrives forward to slack", Label = "MonitorDevice" },
      new IntentInput { Text = "subscribe to grpc EventService.Subscribe on localhost:50051", Label = "MonitorDevice" },
      new IntentInput { Text = "cand soseste un mesaj grpc trimite alerta", Label = "MonitorDevice" },
      new IntentInput { Text = "sign webhook payload with HMAC-SHA256 and post to callback", Label = "DataTransform" },
      new IntentInput { Text = "hash API response with SHA256 and save to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "encrypt sensitive field with AES and store in redis", Label = "DataTransform" },
      new IntentInput { Text = "calculeaza hmac sha256 pentru payload si trimite http", Label = "DataTransform" },
      new IntentInput { Text = "sign jwt with HS256 and call API with bearer token", Label = "DataTransform" },
      new IntentInput { Text = "verify jwt from webhook and save payload to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "validate bearer token on webhook and forward to slack", Label = "DataTransform" },
      new IntentInput { Text = "protect http api call with circuit breaker guard", Label = "MultiStep" },
      new IntentInput { Text = "call unstable endpoint with circuit breaker and record failure", Label = "MultiStep" },
      new IntentInput { Text = "circuit breaker guard before post to partner api", Label = "MultiStep" },
      new IntentInput { Text = "protejeaza apelul api cu circuit breaker", Label = "MultiStep" },
      new IntentInput { Text = "read sensor on RS485 bus COM5 every 10 seconds", Label = "MonitorDevice" },
      new IntentInput { Text = "write command to RS232 serial port COM3", Label = "MonitorDevice" },
      new IntentInput { Text = "poll RS485 half duplex on COM8", Label = "MonitorDevice" },
      new IntentInput { Text = "monitor serial device on ttyUSB0", Label = "MonitorDevice" },

      // ProcessFile
      new IntentInput { Text = "when a new file arrives in a folder process it", Label = "ProcessFile" },
      new IntentInput { Text = "automatically analyze CSV files I drop here", Label = "ProcessFile" },
      new IntentInput { Text = "watch downloads folder and process new PDFs", Label = "ProcessFile" },
      new IntentInput { Text = "process incoming documents automatically", Label = "ProcessFile" },
      new IntentInput { Text = "when I add an image run it through AI", Label = "ProcessFile" },
      new IntentInput { Text = "monitor a folder and handle new files", Label = "ProcessFile" },
      new IntentInput { Text = "extract data from files dropped in a directory", Label = "ProcessFile" },
      new IntentInput { Text = "read Excel files and save the data", Label = "ProcessFile" },
      new IntentInput { Text = "process log files as they appear", Label = "ProcessFile" },
      new IntentInput { Text = "trigger workflow when file is created", Label = "ProcessFile" },
      new IntentInput { Text = "parse CSV and load into database", Label = "ProcessFile" },
      new IntentInput { Text = "watch folder for JSON files and process them", Label = "ProcessFile" },
      new IntentInput { Text = "detect new files and run a script", Label = "ProcessFile" },
      new IntentInput { Text = "batch process documents from a directory", Label = "ProcessFile" },
      new IntentInput { Text = "read files one by one when they arrive", Label = "ProcessFile" },
      new IntentInput { Text = "import files automatically from a location", Label = "ProcessFile" },
      new IntentInput { Text = "whenever a report is saved trigger processing", Label = "ProcessFile" },
      new IntentInput { Text = "read file contents and forward to AI", Label = "ProcessFile" },
      new IntentInput { Text = "listen to a folder and react to new files", Label = "ProcessFile" },
      new IntentInput { Text = "pick up files and analyze them automatically", Label = "ProcessFile" },

      // ScheduleTask
      new IntentInput { Text = "run this workflow every hour", Label = "ScheduleTask" },
      new IntentInput { Text = "execute daily at 8am", Label = "ScheduleTask" },
      new IntentInput { Text = "schedule to run every 30 minutes", Label = "ScheduleTask" },
      new IntentInput { Text = "trigger at midnight every day", Label = "ScheduleTask" },
      new IntentInput { Text = "run once a week on Monday", Label = "ScheduleTask" },
      new IntentInput { Text = "cron job every 15 minutes", Label = "ScheduleTask" },
      new IntentInput { Text = "run periodically every 5 seconds", Label = "ScheduleTask" },
      new IntentInput { Text = "I want this to happen automatically on a schedule", Label = "ScheduleTask" },
      new IntentInput { Text = "trigger at 9pm every evening", Label = "ScheduleTask" },
      new IntentInput { Text = "run this at a fixed interval", Label = "ScheduleTask" },
      new IntentInput { Text = "execute every morning automatically", Label = "ScheduleTask" },
      new IntentInput { Text = "set up a recurring task", Label = "ScheduleTask" },
      new IntentInput { Text = "run at specific times during the day", Label = "ScheduleTask" },
      new IntentInput { Text = "trigger this every two hours", Label = "ScheduleTask" },
      new IntentInput { Text = "repeat every minute", Label = "ScheduleTask" },
      new IntentInput { Text = "schedule workflow to start at lunch", Label = "ScheduleTask" },
      new IntentInput { Text = "run automatically without manual trigger", Label = "ScheduleTask" },
      new IntentInput { Text = "set timer for every night at 3am", Label = "ScheduleTask" },
      new IntentInput { Text = "periodic execution every 10 minutes", Label = "ScheduleTask" },
      new IntentInput { Text = "weekly task every Sunday", Label = "ScheduleTask" },

      // SendNotification
      new IntentInput { Text = "send alert when condition is met", Label = "SendNotification" },
      new IntentInput { Text = "notify me via webhook", Label = "SendNotification" },
      new IntentInput { Text = "send HTTP POST to my endpoint", Label = "SendNotification" },
      new IntentInput { Text = "trigger a notification when done", Label = "SendNotification" },
      new IntentInput { Text = "post to my webhook URL", Label = "SendNotification" },
      new IntentInput { Text = "send an alert to my API", Label = "SendNotification" },
      new IntentInput { Text = "notify external system via HTTP", Label = "SendNotification" },
      new IntentInput { Text = "call webhook when event occurs", Label = "SendNotification" },
      new IntentInput { Text = "push notification to endpoint", Label = "SendNotification" },
      new IntentInput { Text = "send JSON payload to URL", Label = "SendNotification" },
      new IntentInput { Text = "dispatch HTTP request on trigger", Label = "SendNotification" },
      new IntentInput { Text = "fire webhook when threshold exceeded", Label = "SendNotification" },
      new IntentInput { Text = "notify me by sending a POST request", Label = "SendNotification" },
      new IntentInput { Text = "alert system via HTTP call", Label = "SendNotification" },
      new IntentInput { Text = "send message to my server when done", Label = "SendNotification" },
      new IntentInput { Text = "trigger remote notification", Label = "SendNotification" },
      new IntentInput { Text = "call my API endpoint on completion", Label = "SendNotification" },
      new IntentInput { Text = "send alert message to webhook", Label = "SendNotification" },
      new IntentInput { Text = "notify via HTTP when value changes", Label = "SendNotification" },
      new IntentInput { Text = "push data to external endpoint", Label = "SendNotification" },

      // AnalyzeWithAI
      new IntentInput { Text = "use AI to summarize the data", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "analyze with Ollama", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "classify text using AI model", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "run through LLM and get response", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use GPT to process the content", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "analyze with llama3", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "process with AI and extract insights", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "send to AI model for analysis", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use machine learning to categorize", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "let AI decide what to do with the data", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "summarize document with AI", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "run AI inference on the input", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use Mistral to analyze the text", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "extract entities using AI", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "detect anomalies with AI model", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "prompt the AI with sensor data", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "pass through language model", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use local AI to process", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "AI-powered data analysis", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "run document through OpenAI", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "generate text with local Ollama llama3", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "call local LLM on localhost to summarize logs", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "discover MCP tools on remote server with SSE", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "call MCP tool when webhook fires", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use MCP tools to process data", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "connect to MCP server and run tools", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "discover available MCP tools", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "call MCP tool to get information", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "read MCP resource from server", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use AI agent with MCP tools", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "let AI agent autonomously solve the task", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "LLM call to process text", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "send prompt to LLM and get response", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "call large language model API", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use AI agent to discover and call tools automatically", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "autonomous AI workflow with tool calling", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "MCP tool discovery and execution pipeline", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "connect to MCP server via stdio and list tools", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "generic LLM prompt with custom system message", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "use function calling with OpenAI and MCP", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "build AI agent that uses MCP tools", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "query MCP resource URI for data", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "run LLM with JSON output mode", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "vreau sa folosesc MCP tools cu AI", Label = "AnalyzeWithAI" },

      // SaveToDatabase
      new IntentInput { Text = "store readings in database", Label = "SaveToDatabase" },
      new IntentInput { Text = "save to SQLite", Label = "SaveToDatabase" },
      new IntentInput { Text = "log data to database table", Label = "SaveToDatabase" },
      new IntentInput { Text = "persist results to DB", Label = "SaveToDatabase" },
      new IntentInput { Text = "insert into database", Label = "SaveToDatabase" },
      new IntentInput { Text = "write data to SQLite file", Label = "SaveToDatabase" },
      new IntentInput { Text = "save sensor data to storage", Label = "SaveToDatabase" },
      new IntentInput { Text = "store results permanently", Label = "SaveToDatabase" },
      new IntentInput { Text = "record data in database", Label = "SaveToDatabase" },
      new IntentInput { Text = "keep history in SQL table", Label = "SaveToDatabase" },
      new IntentInput { Text = "archive readings to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "log to local database", Label = "SaveToDatabase" },
      new IntentInput { Text = "save JSON to SQLite", Label = "SaveToDatabase" },
      new IntentInput { Text = "write to database after processing", Label = "SaveToDatabase" },
      new IntentInput { Text = "store each reading in a table", Label = "SaveToDatabase" },
      new IntentInput { Text = "create database record", Label = "SaveToDatabase" },
      new IntentInput { Text = "save output to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "persist all data to DB", Label = "SaveToDatabase" },
      new IntentInput { Text = "record every event to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "store metrics in local SQLite", Label = "SaveToDatabase" },

      // ConditionalLogic
      new IntentInput { Text = "only if temperature exceeds 30", Label = "ConditionalLogic" },
      new IntentInput { Text = "when value is above threshold act", Label = "ConditionalLogic" },
      new IntentInput { Text = "branch based on sensor reading", Label = "ConditionalLogic" },
      new IntentInput { Text = "if condition met then notify", Label = "ConditionalLogic" },
      new IntentInput { Text = "check if value is greater than limit", Label = "ConditionalLogic" },
      new IntentInput { Text = "do something only when condition is true", Label = "ConditionalLogic" },
      new IntentInput { Text = "conditional execution based on value", Label = "ConditionalLogic" },
      new IntentInput { Text = "if-else logic in workflow", Label = "ConditionalLogic" },
      new IntentInput { Text = "split path based on reading", Label = "ConditionalLogic" },
      new IntentInput { Text = "filter and only process if true", Label = "ConditionalLogic" },
      new IntentInput { Text = "evaluate expression before continuing", Label = "ConditionalLogic" },
      new IntentInput { Text = "different paths depending on result", Label = "ConditionalLogic" },
      new IntentInput { Text = "react only when value changes significantly", Label = "ConditionalLogic" },
      new IntentInput { Text = "skip step if condition not met", Label = "ConditionalLogic" },
      new IntentInput { Text = "check threshold and branch workflow", Label = "ConditionalLogic" },
      new IntentInput { Text = "if above limit send alert otherwise skip", Label = "ConditionalLogic" },
      new IntentInput { Text = "conditional notification on value", Label = "ConditionalLogic" },
      new IntentInput { Text = "trigger alert only when exceeds threshold", Label = "ConditionalLogic" },
      new IntentInput { Text = "handle case where value is too high", Label = "ConditionalLogic" },
      new IntentInput { Text = "route to different action based on state", Label = "ConditionalLogic" },

      // DataTransform
      new IntentInput { Text = "convert JSON to CSV", Label = "DataTransform" },
      new IntentInput { Text = "map fields from input to output", Label = "DataTransform" },
      new IntentInput { Text = "transform raw sensor data", Label = "DataTransform" },
      new IntentInput { Text = "extract value from JSON", Label = "DataTransform" },
      new IntentInput { Text = "reshape the data structure", Label = "DataTransform" },
      new IntentInput { Text = "convert temperature to Fahrenheit", Label = "DataTransform" },
      new IntentInput { Text = "parse and reformat the message", Label = "DataTransform" },
      new IntentInput { Text = "extract specific fields from document", Label = "DataTransform" },
      new IntentInput { Text = "transform output before saving", Label = "DataTransform" },
      new IntentInput { Text = "run javascript on sensor data", Label = "DataTransform" },
      new IntentInput { Text = "custom javascript logic in workflow", Label = "DataTransform" },
      new IntentInput { Text = "script node with input and return value", Label = "DataTransform" },
      new IntentInput { Text = "apply formula to data", Label = "DataTransform" },
      new IntentInput { Text = "normalize sensor readings", Label = "DataTransform" },
      new IntentInput { Text = "map input values to different format", Label = "DataTransform" },
      new IntentInput { Text = "calculate derived metric", Label = "DataTransform" },
      new IntentInput { Text = "reformat date string", Label = "DataTransform" },
      new IntentInput { Text = "strip whitespace and clean data", Label = "DataTransform" },
      new IntentInput { Text = "aggregate multiple values", Label = "DataTransform" },
      new IntentInput { Text = "split combined value into parts", Label = "DataTransform" },
      new IntentInput { Text = "encode data before sending", Label = "DataTransform" },
      new IntentInput { Text = "merge multiple data sources", Label = "DataTransform" },
      new IntentInput { Text = "apply data mapping rules", Label = "DataTransform" },
      new IntentInput { Text = "read text file and write to another file", Label = "ProcessFile" },
      new IntentInput { Text = "read from file and write output to file", Label = "ProcessFile" },
      new IntentInput { Text = "needs a workflow to read from file and save it to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "needs a workflow with read file and send data to Grafana", Label = "ProcessFile" },
      new IntentInput { Text = "build workflow read file send data to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "read file and push metrics to grafana", Label = "DataTransform" },
      new IntentInput { Text = "workflow to read csv from folder and send to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "copy content from one file to another", Label = "ProcessFile" },
      new IntentInput { Text = "read input file and produce output file", Label = "ProcessFile" },
      new IntentInput { Text = "take file and convert it to another format", Label = "ProcessFile" },
      new IntentInput { Text = "read from text file write to other file", Label = "ProcessFile" },
      new IntentInput { Text = "read from a folder and save results to file", Label = "ProcessFile" },
      new IntentInput { Text = "download files from SFTP server", Label = "ProcessFile" },
      new IntentInput { Text = "upload report to SFTP", Label = "ProcessFile" },
      new IntentInput { Text = "read CSV from remote SFTP server", Label = "ProcessFile" },
      new IntentInput { Text = "transfer files from SFTP to local", Label = "ProcessFile" },
      new IntentInput { Text = "send output file to SFTP server", Label = "ProcessFile" },
      new IntentInput { Text = "fetch data from remote server via SFTP", Label = "ProcessFile" },
      new IntentInput { Text = "write results to SFTP remote path", Label = "ProcessFile" },
      new IntentInput { Text = "sync files from SFTP directory", Label = "ProcessFile" },
      new IntentInput { Text = "read remote file over SSH and process it", Label = "ProcessFile" },
      new IntentInput { Text = "upload processed data to SFTP folder", Label = "ProcessFile" },

      // MultiStep
      new IntentInput { Text = "first read sensor then save to database", Label = "MultiStep" },
      new IntentInput { Text = "chain multiple actions together", Label = "MultiStep" },
      new IntentInput { Text = "pipeline of processing steps", Label = "MultiStep" },
      new IntentInput { Text = "do X then Y then Z in sequence", Label = "MultiStep" },
      new IntentInput { Text = "multi-stage workflow", Label = "MultiStep" },
      new IntentInput { Text = "connect several nodes in order", Label = "MultiStep" },
      new IntentInput { Text = "sequence of operations", Label = "MultiStep" },
      new IntentInput { Text = "first transform then analyze then save", Label = "MultiStep" },
      new IntentInput { Text = "build a pipeline with multiple stages", Label = "MultiStep" },
      new IntentInput { Text = "chain read process write", Label = "MultiStep" },
      new IntentInput { Text = "complex workflow with many steps", Label = "MultiStep" },
      new IntentInput { Text = "automate multi-step process", Label = "MultiStep" },
      new IntentInput { Text = "orchestrate series of tasks", Label = "MultiStep" },
      new IntentInput { Text = "connect source to transform to destination", Label = "MultiStep" },
      new IntentInput { Text = "end to end automated pipeline", Label = "MultiStep" },
      new IntentInput { Text = "step by step workflow automation", Label = "MultiStep" },
      new IntentInput { Text = "daisy chain operations", Label = "MultiStep" },
      new IntentInput { Text = "multiple connected workflow steps", Label = "MultiStep" },
      new IntentInput { Text = "first do this then that", Label = "MultiStep" },
      new IntentInput { Text = "automated workflow with sequential steps", Label = "MultiStep" },

      // Romanian examples
      new IntentInput { Text = "vreau sa monitorizez un senzor", Label = "MonitorDevice" },
      new IntentInput { Text = "alerteaza-ma cand temperatura depaseste 40", Label = "MonitorDevice" },
      new IntentInput { Text = "proceseaza fisierele din folder automat", Label = "ProcessFile" },
      new IntentInput { Text = "ruleaza in fiecare ora", Label = "ScheduleTask" },
      new IntentInput { Text = "salveaza datele in baza de date", Label = "SaveToDatabase" },
      new IntentInput { Text = "analizeaza cu AI si trimite rezultatul", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "daca valoarea depaseste limita trimite alert", Label = "ConditionalLogic" },
      new IntentInput { Text = "descarca fisiere de pe SFTP", Label = "ProcessFile" },
      new IntentInput { Text = "incarca raportul pe serverul SFTP", Label = "ProcessFile" },

      // SSH Remote Execution
      new IntentInput { Text = "run command on remote server via SSH", Label = "SendNotification" },
      new IntentInput { Text = "execute SSH command on Linux server", Label = "SendNotification" },
      new IntentInput { Text = "connect to server with SSH and run script", Label = "SendNotification" },
      new IntentInput { Text = "SSH into machine and execute command", Label = "SendNotification" },
      new IntentInput { Text = "remote shell command via SSH", Label = "SendNotification" },
      new IntentInput { Text = "ruleaza comanda pe server prin SSH", Label = "SendNotification" },

      // SendNotification (Telegram)
      new IntentInput { Text = "send message to Telegram", Label = "SendNotification" },
      new IntentInput { Text = "notify via Telegram bot", Label = "SendNotification" },
      new IntentInput { Text = "send Telegram notification", Label = "SendNotification" },
      new IntentInput { Text = "send alert to Telegram channel", Label = "SendNotification" },
      new IntentInput { Text = "post message to Telegram group", Label = "SendNotification" },
      new IntentInput { Text = "trimite mesaj pe Telegram", Label = "SendNotification" },
      new IntentInput { Text = "notifica pe Telegram cand se termina", Label = "SendNotification" },

      // GoogleSheets
      new IntentInput { Text = "read data from Google Sheets", Label = "DataTransform" },
      new IntentInput { Text = "write results to Google Sheets", Label = "SaveToDatabase" },
      new IntentInput { Text = "append row to Google Sheets spreadsheet", Label = "SaveToDatabase" },
      new IntentInput { Text = "fetch Google Sheets data and process", Label = "DataTransform" },
      new IntentInput { Text = "save output to Google Sheets", Label = "SaveToDatabase" },
      new IntentInput { Text = "citeste date din Google Sheets", Label = "DataTransform" },
      new IntentInput { Text = "salveaza in Google Sheets", Label = "SaveToDatabase" },

      // Jira/GitHub
      new IntentInput { Text = "create Jira issue when error occurs", Label = "SendNotification" },
      new IntentInput { Text = "open GitHub issue automatically", Label = "SendNotification" },
      new IntentInput { Text = "create ticket in Jira", Label = "SendNotification" },
      new IntentInput { Text = "file a bug in GitHub Issues", Label = "SendNotification" },
      new IntentInput { Text = "create Jira task from workflow", Label = "SendNotification" },
      new IntentInput { Text = "open issue on GitHub when threshold exceeded", Label = "SendNotification" },
      new IntentInput { Text = "creeaza un ticket Jira cand apare eroare", Label = "SendNotification" },

      // Wait/Join
      new IntentInput { Text = "wait for external event before continuing", Label = "MultiStep" },
      new IntentInput { Text = "pause workflow until event is received", Label = "MultiStep" },
      new IntentInput { Text = "run branches in parallel then merge", Label = "MultiStep" },
      new IntentInput { Text = "execute multiple steps simultaneously", Label = "MultiStep" },
      new IntentInput { Text = "wait for webhook callback then continue", Label = "MultiStep" },
      new IntentInput { Text = "parallel execution with merge", Label = "MultiStep" },
      new IntentInput { Text = "asteapta un eveniment extern", Label = "MultiStep" },
      new IntentInput { Text = "ruleaza ramuri in paralel", Label = "MultiStep" },

      // Grafana
      new IntentInput { Text = "post annotation to Grafana when alert triggers", Label = "SendNotification" },
      new IntentInput { Text = "push metrics to Grafana every minute", Label = "DataTransform" },
      new IntentInput { Text = "send sensor data to Grafana dashboard", Label = "DataTransform" },
      new IntentInput { Text = "log temperature readings to Grafana", Label = "DataTransform" },
      new IntentInput { Text = "create Grafana snapshot of production dashboard", Label = "DataTransform" },
      new IntentInput { Text = "query Grafana datasource for last hour data", Label = "DataTransform" },
      new IntentInput { Text = "annotate Grafana dashboard on deployment", Label = "SendNotification" },
      new IntentInput { Text = "write custom metrics to Grafana Prometheus endpoint", Label = "DataTransform" },
      new IntentInput { Text = "visualize IoT data in Grafana", Label = "DataTransform" },
      new IntentInput { Text = "export Grafana dashboard as snapshot", Label = "DataTransform" },
      new IntentInput { Text = "trimite metrici la Grafana", Label = "DataTransform" },
      new IntentInput { Text = "adauga adnotare pe dashboard-ul Grafana", Label = "SendNotification" },

      // Barcode / QR scanner
      new IntentInput { Text = "scan barcode and save to database", Label = "MonitorDevice" },
      new IntentInput { Text = "read barcode from COM3 every scan", Label = "MonitorDevice" },
      new IntentInput { Text = "when barcode is scanned send product info to API", Label = "SendNotification" },
      new IntentInput { Text = "barcode scanner triggers inventory update", Label = "DataTransform" },
      new IntentInput { Text = "read product barcode and check stock level", Label = "DataTransform" },
      new IntentInput { Text = "scan QR code and process the data", Label = "DataTransform" },
      new IntentInput { Text = "scanează cod de bare și trimite la baza de date", Label = "MonitorDevice" },
      new IntentInput { Text = "citește codul de bare de pe COM3", Label = "MonitorDevice" },

      // GPIO / Raspberry Pi
      new IntentInput { Text = "when GPIO pin 17 goes high send mqtt message", Label = "SendNotification" },
      new IntentInput { Text = "raspberry pi button press trigger slack alert", Label = "SendNotification" },
      new IntentInput { Text = "gpio rising edge on pin 22 log to file", Label = "MonitorDevice" },
      new IntentInput { Text = "watch gpio pin and publish to mqtt topic", Label = "MonitorDevice" },

      // GPS / Geofencing
      new IntentInput { Text = "check if gps coordinates are inside warehouse geofence", Label = "DataTransform" },
      new IntentInput { Text = "calculate distance between two gps points in km", Label = "DataTransform" },
      new IntentInput { Text = "when truck enters delivery zone send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "geofence radius 500 meters fleet tracking", Label = "MonitorDevice" },

      // SLA monitoring
      new IntentInput { Text = "start 60 minute sla timer when ticket is created", Label = "DataTransform" },
      new IntentInput { Text = "check sla deadline and escalate to manager if breached", Label = "SendNotification" },
      new IntentInput { Text = "escalate overdue approval to ops team", Label = "SendNotification" },

      // Streaming NDJSON / XPath / Excel / WebSocket
      new IntentInput { Text = "parse soap xml response with xpath and extract status", Label = "DataTransform" },
      new IntentInput { Text = "extract value from legacy xml payload using xpath", Label = "DataTransform" },
      new IntentInput { Text = "parse csv response from http into rows", Label = "DataTransform" },
      new IntentInput { Text = "generate excel file from database query rows", Label = "DataTransform" },
      new IntentInput { Text = "read local csv file and log each row", Label = "DataTransform" },
      new IntentInput { Text = "fetch messages from wss://stream.binance.com every 10 seconds", Label = "MonitorDevice" },
      new IntentInput { Text = "listen to websocket live feed and save to database", Label = "MonitorDevice" },
      new IntentInput { Text = "subscribe to websocket stream and collect messages", Label = "DataTransform" },
      new IntentInput { Text = "connect to websocket and fetch live trades", Label = "MonitorDevice" },
      new IntentInput { Text = "send ping message to websocket endpoint", Label = "SendNotification" },
      new IntentInput { Text = "post JSON to wss://api.example.com/ws", Label = "SendNotification" },
      new IntentInput { Text = "websocket client send message when alert triggers", Label = "SendNotification" },
      new IntentInput { Text = "collect websocket messages and write to file", Label = "DataTransform" },
      new IntentInput { Text = "citeste mesaje de pe websocket live feed", Label = "MonitorDevice" },
      new IntentInput { Text = "trimite mesaj pe websocket", Label = "SendNotification" },

      // Slack / Salesforce / HubSpot
      new IntentInput { Text = "post a slack alert when temperature exceeds 30", Label = "SendNotification" },
      new IntentInput { Text = "send slack notification to #alerts channel", Label = "SendNotification" },
      new IntentInput { Text = "notify slack when sensor threshold is exceeded", Label = "SendNotification" },
      new IntentInput { Text = "create a salesforce lead when a form is submitted", Label = "SaveToDatabase" },
      new IntentInput { Text = "open a salesforce case when error occurs", Label = "SaveToDatabase" },
      new IntentInput { Text = "update salesforce lead status to contacted", Label = "SaveToDatabase" },
      new IntentInput { Text = "create hubspot contact from form submission", Label = "SaveToDatabase" },
      new IntentInput { Text = "create hubspot deal when opportunity is qualified", Label = "SaveToDatabase" },
      new IntentInput { Text = "update hubspot contact lifecycle stage to customer", Label = "SaveToDatabase" },
      new IntentInput { Text = "trimite alerta pe slack cand depaseste pragul", Label = "SendNotification" },
      new IntentInput { Text = "creeaza lead in salesforce la submit formular", Label = "SaveToDatabase" },

      // ServiceNow / Stripe / Cloud
      new IntentInput { Text = "create servicenow incident when webhook error occurs", Label = "SaveToDatabase" },
      new IntentInput { Text = "add work note to servicenow incident", Label = "SaveToDatabase" },
      new IntentInput { Text = "open servicenow change request for maintenance", Label = "SaveToDatabase" },
      new IntentInput { Text = "creeaza incident in servicenow", Label = "SaveToDatabase" },
      new IntentInput { Text = "creeaza contact hubspot din formular", Label = "SaveToDatabase" },
      new IntentInput { Text = "create stripe payment intent when order is placed", Label = "SaveToDatabase" },
      new IntentInput { Text = "create stripe customer from checkout form", Label = "SaveToDatabase" },
      new IntentInput { Text = "refund stripe payment when order is cancelled", Label = "SaveToDatabase" },
      new IntentInput { Text = "run workflow when stripe payment_intent.succeeded", Label = "SaveToDatabase" },
      new IntentInput { Text = "creeaza plata stripe cand se plaseaza comanda", Label = "SaveToDatabase" },
      new IntentInput { Text = "upload json export to s3 bucket when cron runs", Label = "SaveToDatabase" },
      new IntentInput { Text = "publish sns alert when threshold is exceeded", Label = "SendNotification" },
      new IntentInput { Text = "send message to sqs queue from webhook", Label = "SendNotification" },
      new IntentInput { Text = "invoke aws lambda function with webhook payload", Label = "DataTransform" },
      new IntentInput { Text = "incarca fisier in s3 dupa ce primim webhook", Label = "SaveToDatabase" },

      // Redis / unit conversion
      new IntentInput { Text = "cache sensor data in redis", Label = "SaveToDatabase" },
      new IntentInput { Text = "store value in redis key", Label = "SaveToDatabase" },
      new IntentInput { Text = "read from redis cache", Label = "DataTransform" },
      new IntentInput { Text = "get value from redis key", Label = "DataTransform" },
      new IntentInput { Text = "publish message to redis channel", Label = "SendNotification" },
      new IntentInput { Text = "redis pub sub event notification", Label = "SendNotification" },
      new IntentInput { Text = "delete redis key when done", Label = "SaveToDatabase" },
      new IntentInput { Text = "salveaza in redis la fiecare minut", Label = "SaveToDatabase" },
      new IntentInput { Text = "citeste din redis cache", Label = "DataTransform" },
      new IntentInput { Text = "publica eveniment pe canal redis", Label = "SendNotification" },
      new IntentInput { Text = "convert celsius to fahrenheit", Label = "DataTransform" },
      new IntentInput { Text = "convert temperature from celsius to fahrenheit", Label = "DataTransform" },
      new IntentInput { Text = "convert pressure from bar to psi", Label = "DataTransform" },
      new IntentInput { Text = "convert kg to pounds", Label = "DataTransform" },
      new IntentInput { Text = "convert meters to feet", Label = "DataTransform" },
      new IntentInput { Text = "convert liters to gallons", Label = "DataTransform" },
      new IntentInput { Text = "apply unit conversion formula", Label = "DataTransform" },
      new IntentInput { Text = "converteste celsius in fahrenheit", Label = "DataTransform" },
      new IntentInput { Text = "converteste presiunea din bar in psi", Label = "DataTransform" },

      // Prometheus / InfluxDB monitoring
      new IntentInput { Text = "scrape prometheus metrics every minute", Label = "MonitorDevice" },
      new IntentInput { Text = "query prometheus with promql up", Label = "MonitorDevice" },
      new IntentInput { Text = "run promql rate(http_requests_total[5m]) on prometheus", Label = "DataTransform" },
      new IntentInput { Text = "when prometheus alert fires send slack notification", Label = "SendNotification" },
      new IntentInput { Text = "alertmanager webhook triggers workflow on firing alert", Label = "SendNotification" },
      new IntentInput { Text = "scrape node exporter metrics endpoint", Label = "MonitorDevice" },
      new IntentInput { Text = "interogheaza prometheus cu promql up", Label = "MonitorDevice" },
      new IntentInput { Text = "cand alerta prometheus se declanseaza trimite notificare", Label = "SendNotification" },
      new IntentInput { Text = "write sensor temperature to influxdb bucket sensors", Label = "SaveToDatabase" },
      new IntentInput { Text = "store iot readings in influxdb every minute", Label = "SaveToDatabase" },
      new IntentInput { Text = "save telemetry points to influx line protocol", Label = "SaveToDatabase" },
      new IntentInput { Text = "query influxdb with flux from bucket sensors last hour", Label = "DataTransform" },
      new IntentInput { Text = "run flux query on influxdb bucket metrics", Label = "DataTransform" },
      new IntentInput { Text = "read time series data from influxdb", Label = "DataTransform" },
      new IntentInput { Text = "scrie temperatura in influxdb bucket sensors", Label = "SaveToDatabase" },
      new IntentInput { Text = "interogheaza influxdb cu flux din bucket sensors", Label = "DataTransform" },

      // Kafka / Elasticsearch
      new IntentInput { Text = "produce order events to kafka topic orders", Label = "SaveToDatabase" },
      new IntentInput { Text = "publish sensor readings to kafka every minute", Label = "SaveToDatabase" },
      new IntentInput { Text = "consume messages from kafka topic sensors", Label = "DataTransform" },
      new IntentInput { Text = "when kafka message arrives send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "index webhook logs into elasticsearch app-logs index", Label = "SaveToDatabase" },
      new IntentInput { Text = "search elasticsearch for errors in the last hour", Label = "DataTransform" },
      new IntentInput { Text = "when new elasticsearch documents appear send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "indexeaza loguri in elasticsearch", Label = "SaveToDatabase" },
      new IntentInput { Text = "cauta in elasticsearch erori", Label = "DataTransform" },

      // CAN bus
      new IntentInput { Text = "when can bus rpm message received send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "listen on can bus vcan0 for engine rpm frames", Label = "MonitorDevice" },
      new IntentInput { Text = "when can door status frame arrives log the event", Label = "DataTransform" },
      new IntentInput { Text = "trimite frame can pe vcan0 id 0x200", Label = "ControlDevice" },

      // OpenSearch
      new IntentInput { Text = "index webhook logs into opensearch app-logs index", Label = "SaveToDatabase" },
      new IntentInput { Text = "search opensearch for errors in the last hour", Label = "DataTransform" },
      new IntentInput { Text = "when opensearch alert threshold exceeded send slack", Label = "SendNotification" },
      new IntentInput { Text = "indexeaza loguri in opensearch", Label = "SaveToDatabase" },

      // Kafka (Romanian) / LoRaWAN / RabbitMQ
      new IntentInput { Text = "trimite mesaje in kafka topic orders", Label = "SaveToDatabase" },
      new IntentInput { Text = "citeste din kafka topic sensors", Label = "DataTransform" },
      new IntentInput { Text = "decode ttn lorawan uplink payload from webhook", Label = "DataTransform" },
      new IntentInput { Text = "when chirpstack uplink arrives send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "send lorawan downlink to ttn device sensor-01", Label = "MonitorDevice" },
      new IntentInput { Text = "proceseaza uplink lorawan ttn si alerteaza pe slack", Label = "SendNotification" },
      new IntentInput { Text = "publish order events to rabbitmq queue orders", Label = "SaveToDatabase" },
      new IntentInput { Text = "send sensor readings to rabbitmq every minute", Label = "SaveToDatabase" },
      new IntentInput { Text = "consume messages from rabbitmq queue sensors", Label = "DataTransform" },
      new IntentInput { Text = "when rabbitmq message arrives send slack alert", Label = "SendNotification" },
      new IntentInput { Text = "trimite mesaje in rabbitmq queue orders", Label = "SaveToDatabase" },
      new IntentInput { Text = "citeste din rabbitmq queue sensors", Label = "DataTransform" },

      // Piper TTS / Whisper STT
      new IntentInput { Text = "transcribe call recording wav file to text", Label = "DataTransform" },
      new IntentInput { Text = "speech to text from audio file C:/recordings/call.wav", Label = "DataTransform" },
      new IntentInput { Text = "convert voice note to text with whisper", Label = "DataTransform" },
      new IntentInput { Text = "text to speech female voice factory floor alert", Label = "SendNotification" },
      new IntentInput { Text = "speak announcement with male voice when webhook fires", Label = "SendNotification" },
      new IntentInput { Text = "generate wav audio from text using piper tts", Label = "DataTransform" },
      new IntentInput { Text = "transcrie inregistrare vocala in text", Label = "DataTransform" },
      new IntentInput { Text = "citeste text cu voce de femeie pentru alerta fabrica", Label = "SendNotification" },

      // Grafana (read file trigger)
      new IntentInput { Text = "needs a workflow to read from file and save it to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "read csv file and push metrics to grafana dashboard", Label = "DataTransform" },
      new IntentInput { Text = "workflow to read log file and send to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "watch folder and push sensor values to grafana", Label = "ProcessFile" },
      new IntentInput { Text = "parse file and post grafana annotation on deployment", Label = "DataTransform" },
      new IntentInput { Text = "citeste fisier si trimite la grafana", Label = "ProcessFile" },

      // Business workflow examples (BPM / approval / integration)
      new IntentInput { Text = "employee leave request approval workflow", Label = "MultiStep" },
      new IntentInput { Text = "invoice processing with finance approval", Label = "MultiStep" },
      new IntentInput { Text = "onboard new hire create accounts and notify hr", Label = "MultiStep" },
      new IntentInput { Text = "expense report submit and manager approval", Label = "MultiStep" },
      new IntentInput { Text = "deploy to production and notify slack channel", Label = "SendNotification" },
      new IntentInput { Text = "ci pipeline failed send alert to devops", Label = "SendNotification" },
      new IntentInput { Text = "create jira ticket when monitoring alert fires", Label = "SendNotification" },
      new IntentInput { Text = "sync salesforce lead to hubspot contact", Label = "SaveToDatabase" },
      new IntentInput { Text = "stripe payment webhook update crm record", Label = "SaveToDatabase" },
      new IntentInput { Text = "mqtt temperature sensor alert slack and log influxdb", Label = "MonitorDevice" },
      new IntentInput { Text = "zigbee door sensor notify telegram", Label = "MonitorDevice" },
      new IntentInput { Text = "matter smart plug schedule on and off", Label = "ScheduleTask" },
      new IntentInput { Text = "read modbus registers and push to prometheus", Label = "MonitorDevice" },
      new IntentInput { Text = "opc ua tag change write to database", Label = "SaveToDatabase" },
      new IntentInput { Text = "ocr invoice pdf extract fields and save database", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "mcp agent read files and summarize with local llm", Label = "AnalyzeWithAI" },
      new IntentInput { Text = "when pdf lands in folder extract data with ai", Label = "ProcessFile" },
      new IntentInput { Text = "analyze image with vision ocr and route to approval", Label = "MultiStep" }
    };
  }
}
