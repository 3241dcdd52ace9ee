using Dalsavik.Core.Connectors;

namespace Dalsavik.Connector.Automation;

/// <summary>
/// One capability per executor of this part, with the settings each executor reads and the
/// outputs it writes. No step here suspends for approval, and none is fire-and-forget: every
/// executor returns an output that downstream steps read.
/// </summary>
public partial class AutomationConnectorDefinition
{
    /// <summary>
    /// Built once as a static initialiser, with every entry going through Cap. So every entry gets
    /// the same colour, and CloudCompatible is false exactly for the "storage" category:
    /// databaseRead, databaseWrite, databaseUpsert, dataLogger and logToFile. Moving an entry into
    /// or out of that category flips the flag as a side effect. Only switchCondition and
    /// parallelSplit pass branches -1; all others keep one output branch. Entries that omit
    /// sideEffectFree or maintainsState report false for both, and security is Safe unless given.
    /// The outputs text is stored as a single string under the key "output". Each settings string
    /// is parsed here too, so a mistyped spec shows up only in the parsed fields, never as an
    /// exception.
    /// </summary>
    public override IReadOnlyList<CapabilityContract> Capabilities { get; } =
    [
        // Flow and logic
        Cap("condition", "Condition", "❓", "logic", CapabilityType.Condition, "Passes the input on when a field matches; blocks otherwise.",
            "fieldPath;operator===;compareValue;failMessage=Condition not met;invert:bool=false", "the input, unchanged", sideEffectFree: true),
        Cap("switchCondition", "Switch", "🔀", "logic", CapabilityType.Condition, "Routes to the first case whose test matches the field, else to the default handle.",
            "fieldPath;cases:json=[];defaultId", "the input, on the selected handle", sideEffectFree: true, branches: -1),
        Cap("loopWhile", "Loop While", "🔁", "flow-control", CapabilityType.FlowControl, "Repeats while a field matches, up to maxIterations.",
            "fieldPath;operator===;compareValue=true;maxIterations:number=100", "iteration, done, reason, input"),
        Cap("forEach", "For Each", "🔂", "flow-control", CapabilityType.FlowControl, "Runs a child workflow once per item of an array field.",
            "inputField;childWorkflowId!;itemField;continueOnError:bool=false;collectResults:bool=true;maxConcurrency:number=1;maxItems:number", "total, succeeded, failed, results"),
        Cap("subWorkflow", "Sub-Workflow", "📦", "flow-control", CapabilityType.FlowControl, "Runs another workflow as a child and returns its result.",
            "childWorkflowId!;passInput:bool=true;outputMode=passthrough", "the child's output, or the input (outputMode)"),
        Cap("retry", "Retry", "🔄", "flow-control", CapabilityType.FlowControl, "Asks for a retry with backoff while a field says so.",
            "maxRetries:number=3;delayMs:number=1000;backoffFactor:number=2;retryOnField", "retrying, retryCount, delayMs, data"),
        Cap("errorHandler", "Error Handler", "🩹", "flow-control", CapabilityType.FlowControl, "Catches the errors of source nodes and supplies a fallback.",
            "sourceNodeIds;onSuccess=passthrough;fallbackValue;includeErrorInfo:bool=true", "errors, errorCount, fallbackValue, originalInput"),
        Cap("parallelSplit", "Parallel Split", "⑂", "flow-control", CapabilityType.FlowControl, "Starts parallel branches from one input.",
            "branchCount:number=2", "split, branchCount, splitAt, payload", branches: -1),
        Cap("parallelBranch", "Parallel Branch", "⫘", "flow-control", CapabilityType.FlowControl, "Runs the listed branches side by side and merges them.",
            "branches:json;mergeStrategy=merge;timeoutMs:number=60000", "branches, mergeStrategy"),
        Cap("parallelJoin", "Parallel Join", "⑃", "flow-control", CapabilityType.FlowControl, "Waits for the branches of a split and merges their outputs.",
            "splitNodeId;mergeStrategy=array", "synchronized, branchCount, mergeStrategy, result, mergedAt"),
        Cap("delay", "Delay", "⏱", "flow-control", CapabilityType.FlowControl, "Waits delayMs, then passes the input on.",
            "delayMs:number=1000;passThrough:bool=true", "the input, or delayMs"),
        Cap("waitForEvent", "Wait For Event", "⏳", "flow-control", CapabilityType.FlowControl, "Parks the run until the named event arrives.",
            "eventName!", "the event payload"),
        Cap("timeWindowChecker", "Time Window", "🕒", "logic", CapabilityType.Condition, "Passes only inside a time-of-day window and on allowed days.",
            "timeFrom;timeTo;allowedDays;timezone=UTC;blockBehavior=block", "insideWindow, currentTime, currentDay, timezone"),
        Cap("commandPreconditions", "Command Preconditions", "✅", "safety", CapabilityType.SafetyGate, "Checks a list of conditions before a command goes out.",
            "conditions:json=[];requireAll:bool=true;failMessage=Preconditions not met;blockBehavior=block", "passed, conditionCount, details"),
        Cap("emergencyStop", "Emergency Stop", "🛑", "safety", CapabilityType.SafetyGate, "Stops the run, always or when a field crosses a threshold.",
            "reason=Emergency stop activated;alwaysStop:bool=true;fieldPath;operator=>;threshold;soundAlert:bool=false", "stopped, reason, stoppedAt, input"),
        Cap("comment", "Comment", "💬", "flow-control", CapabilityType.WorkflowMeta, "A note on the canvas; passes the input on unchanged.",
            "", "the input, unchanged", sideEffectFree: true),
        Cap("sceneController", "Scene", "🎬", "action", CapabilityType.Action, "Lists the commands of a named scene as the step output.",
            "sceneName=Unnamed Scene;commands:json=[];delayBetweenMs:number=0", "scene, commandCount, activatedCommands, activatedAt"),

        // Data shaping
        Cap("transform", "Transform", "🔧", "data", CapabilityType.Transform, "Extracts, renames, scales, templates, wraps, picks or merges fields.",
            "operation=extract;fieldPath;renameMap:json={};scaleFactor:number;scaleOffset:number;template;wrapKey=value;pickFields;mergeJson:json={}", "the transformed value", sideEffectFree: true),
        Cap("stringTransform", "String Transform", "🔤", "data", CapabilityType.Transform, "Applies string operations to a field.",
            "inputField;operations:json;operation;prefix;suffix;find;replacement;caseSensitive:bool=true;pattern;flags;fields;separator;maxLength:number=255;ellipsis=…;totalWidth:number=0;padChar= ;start:number=0;length:number", "the input with the transformed string", sideEffectFree: true),
        Cap("regexMatcher", "Regex Matcher", "🔍", "data", CapabilityType.Transform, "Matches a regular expression against a field.",
            "inputField;pattern!;flags;outputMode=firstMatch;failBehavior=passthrough", "matched, the match(es) and groups", sideEffectFree: true),
        Cap("jsonComposer", "JSON Composer", "🧩", "data", CapabilityType.Transform, "Builds a new object from a field map.",
            "fieldMap:json={};includeRemaining:bool=false", "the composed object", sideEffectFree: true),
        Cap("fieldExtractor", "Field Extractor", "⛏", "data", CapabilityType.Transform, "Extracts named fields from text.",
            "inputField=text;fields:json=[];caseInsensitive:bool=true;multiLine:bool=true;passThrough:bool=true;blockOnMissing:bool=false", "the extracted fields, _extractionMeta", sideEffectFree: true),
        Cap("valueMapper", "Value Mapper", "🗺", "data", CapabilityType.Transform, "Maps a field's value through a lookup table.",
            "inputField;mappingJson:json={};defaultValue;outputField;passThrough:bool=true;caseSensitive:bool=false;blockOnMiss:bool=false", "the mapped value in outputField", sideEffectFree: true),
        Cap("payloadNormalizer", "Payload Normalizer", "📐", "data", CapabilityType.Transform, "Renames, converts, flattens and defaults payload fields.",
            "fieldMap:json={};unitConversions:json=[];flatten:bool=false;unflatten:bool=false;pickFields;addDefaults:json={}", "normalized, data", sideEffectFree: true),
        Cap("schemaValidator", "Schema Validator", "📋", "logic", CapabilityType.Condition, "Validates the input against a JSON schema.",
            "schema:json={};failBehavior=block;failMessage=Schema validation failed", "valid, errors, data", sideEffectFree: true),
        Cap("math", "Math", "➗", "data", CapabilityType.Transform, "Computes left (op) right from fields or a value, with clamping and rounding.",
            "operation=add;leftField;rightField;rightValue:number;min:number;max:number;outputField=result;precision:number;passThrough:bool=true", "the result in outputField (default result)", sideEffectFree: true),
        Cap("timestampEnricher", "Timestamp Enricher", "🕓", "data", CapabilityType.Transform, "Adds the current time in a timezone and format.",
            "timezone=UTC;format=yyyy-MM-dd HH:mm:ss;fieldName=timestamp;includeEpoch:bool=true", "the input plus the timestamp fields", sideEffectFree: true),
        Cap("energyCalculator", "Energy Calculator", "⚡", "data", CapabilityType.Stateful, "Integrates power readings into kWh and cost per key.",
            "powerField=power;keyField=deviceId;costPerKwh:number;currency=EUR", "totalKwh, incrementKwh, peakPowerW, sampleCount", maintainsState: true),
        Cap("aggregator", "Aggregator", "Σ", "data", CapabilityType.Stateful, "Keeps count, sum, min, max and average of a field.",
            "fieldPath;resetAfter:number=0", "count, sum, min, max, avg, last", maintainsState: true),
        Cap("batchAccumulator", "Batch Accumulator", "🧺", "data", CapabilityType.Stateful, "Collects inputs and releases them in batches.",
            "batchSize:number=10;timeoutMs:number=0", "triggered, batch, count, batchSize", maintainsState: true),
        Cap("deduplicator", "Deduplicator", "👯", "data", CapabilityType.Stateful, "Drops inputs whose key was seen within ttlMs.",
            "keyField;ttlMs:number;blockBehavior=skip", "duplicate, keyValue, input", maintainsState: true),
        Cap("debounce", "Debounce", "〰", "data", CapabilityType.Stateful, "Suppresses inputs that come within windowMs of the last.",
            "windowMs:number;keyField;blockBehavior=skip", "suppressed, windowMs, input", maintainsState: true),
        Cap("deviceStateCache", "Device State Cache", "🗃", "data", CapabilityType.Stateful, "Keeps the last state per device and emits the changes.",
            "keyField=deviceId;trackFields;emitMode=delta", "deviceKey, state, delta, changed, changedFields", maintainsState: true),
        Cap("heartbeatMonitor", "Heartbeat Monitor", "💓", "data", CapabilityType.Stateful, "Tracks when each device was last seen.",
            "keyField=deviceId;timeoutMs:number=60000;alertOnMiss:bool=true", "deviceKey, status, isMissing, elapsedMs, lastSeen", maintainsState: true),
        Cap("thresholdAlert", "Threshold Alert", "🌡", "logic", CapabilityType.Condition, "Grades a field against thresholds; can stop on critical.",
            "fieldPath;unit;stopOnCritical:bool=false", "level, value, unit"),
        Cap("dashboardWidget", "Dashboard Widget", "📊", "data", CapabilityType.Action, "Publishes a value as a dashboard widget.",
            "widgetId;widgetType=gauge;label;valueField;unit;minValue:number=0;maxValue:number=100;color=#059669", "widgetId, widgetType, value, label, unit, updatedAt"),

        // Alerts
        Cap("notification", "Notification", "🔔", "alert", CapabilityType.Notification, "Emits a message and severity; {{…}} placeholders are filled from the input.",
            "message;severity=info;includeInput:bool=false", "message, severity, payload, _input"),
        Cap("soundAlertInfo", "Sound Alert (Info)", "🔈", "alert", CapabilityType.Notification, "Returns an info sound alert as output.",
            "alertType=info;message;repeat:number=1", "alertType, message, repeat, playedAt, input"),
        Cap("soundAlertWarning", "Sound Alert (Warning)", "🔉", "alert", CapabilityType.Notification, "Returns a warning sound alert as output.",
            "alertType=warning;message;repeat:number=1", "alertType, message, repeat, playedAt, input"),
        Cap("soundAlertError", "Sound Alert (Error)", "🔊", "alert", CapabilityType.Notification, "Returns an error sound alert as output.",
            "alertType=error;message;repeat:number=1", "alertType, message, repeat, playedAt, input"),
        Cap("pushNotification", "Push Notification", "📱", "alert", CapabilityType.ExternalIntegration, "Sends a push message through FCM.",
            "title=Dalsavik;body;serverKey!:secret;targetToken;topic;priority=high;data:json;apiBaseUrl=https://fcm.googleapis.com", "success, statusCode, title, body, sentAt", security: SecurityLevel.Sensitive),
        Cap("smsAlert", "SMS Alert", "✉", "alert", CapabilityType.ExternalIntegration, "Sends an SMS through Twilio or Vonage.",
            "provider=twilio;to!;from;message!;accountSid;authToken:secret;apiBaseUrl", "success, provider, to, statusCode, sentAt", security: SecurityLevel.Sensitive),

        // State in the variable store
        Cap("variableRead", "Read Variable", "📖", "state", CapabilityType.Stateful, "Reads a stored variable.",
            "key!;defaultValue;scope=workflow", "key, value, found, scope"),
        Cap("variableWrite", "Write Variable", "✏", "state", CapabilityType.Stateful, "Writes or deletes a stored variable.",
            "key!;deleteKey:bool=false;scope=workflow;valueField;literalValue", "key, value, previousValue, deleted", maintainsState: true, security: SecurityLevel.Sensitive),
        Cap("counter", "Counter", "🔢", "state", CapabilityType.Stateful, "Increments, decrements, sets or resets a stored counter.",
            "action=increment;amount:number=1;setValue:number=0;allowNegative:bool=false;keyMode=node;customKey;threshold:number;blockOnThreshold:bool=false", "key, current, newValue, thresholdReached", maintainsState: true),
        Cap("rateGuard", "Rate Guard", "🚦", "state", CapabilityType.Stateful, "Lets one input per key through per window.",
            "windowSeconds:number=60;key;blockBehavior=skip", "allowed, key, expiresAt, blockedCount", maintainsState: true),
        Cap("cooldownTimer", "Cooldown Timer", "🧊", "state", CapabilityType.Stateful, "Blocks repeats until the cooldown has passed.",
            "cooldownMs:number=60000;keyMode=node;customKey;blockBehavior=block", "passed, key, cooldownMs, lastPassedAt", maintainsState: true),

        // Files and databases
        Cap("databaseRead", "Database Read", "🗄", "storage", CapabilityType.Query, "Runs a SELECT on a SQLite file; {{…}} values are bound as parameters.",
            "dbPath!;queryTemplate!;outputMode=firstRow;limit:number=100", "Rows, RowCount, FirstRow, Found"),
        Cap("databaseWrite", "Database Write", "💾", "storage", CapabilityType.PersistentWrite, "Inserts a row into a SQLite table.",
            "dbPath!;tableName!;columnMap:json;autoCreateTable:bool=false;onDuplicate=fail", "rowsAffected, lastInsertRowId, tableName", security: SecurityLevel.Sensitive),
        Cap("databaseUpsert", "Database Upsert", "🔃", "storage", CapabilityType.PersistentWrite, "Inserts or updates a row by its conflict keys.",
            "dbPath!;tableName!;columnMap:json;conflictKeys!;autoCreateTable:bool=false;updateTimestamp:bool=false", "table, upsert_rows, db_path", security: SecurityLevel.Sensitive),
        Cap("dataLogger", "Data Logger", "📝", "storage", CapabilityType.PersistentWrite, "Appends the input as a CSV or JSON line to a file.",
            "filePath!;format=csv;fields", "filePath, format, rowsWritten, timestamp", security: SecurityLevel.Sensitive),
        Cap("logToFile", "Log To File", "🧾", "storage", CapabilityType.PersistentWrite, "Appends a log line to a rotating file under logs/ or /data.",
            "filePath!;format=text;maxSizeMb:number=10;maxFiles:number=5;includeTimestamp:bool=true;messageField", "filePath, format, timestamp", security: SecurityLevel.Sensitive),

        // Outbound HTTP
        Cap("webhookCaller", "Webhook Caller", "🌐", "integration", CapabilityType.ExternalIntegration, "Calls a URL with the input or a template as body.",
            "url!;method=POST;payloadTemplate;headers:json={};timeoutMs:number=5000;includeInput:bool=false;authMode=none;authToken:secret", "success, statusCode, body", security: SecurityLevel.Sensitive),
    ];

    /// <summary>
    /// Settings are written "name[!][:type][=default]" separated by ';' ("!" required,
    /// ":secret" a masked text).
    /// </summary>
    private static CapabilityContract Cap(string id, string name, string icon, string category, CapabilityType type,
        string description, string settings, string outputs, bool sideEffectFree = false, bool maintainsState = false,
        int branches = 1, SecurityLevel security = SecurityLevel.Safe) => new()
    {
        CapabilityId = id, DisplayName = name, Icon = icon, Color = "#b45309", Category = category,
        CapabilityType = type, SecurityLevel = security, Description = description, OutputBranches = branches,
        IsSideEffectFree = sideEffectFree, MaintainsState = maintainsState, CloudCompatible = category != "storage",
        Settings = settings.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ToSetting).ToList(),
        OutputsSchema = new Dictionary<string, object> { ["output"] = outputs }
    };

    /// <summary>
    /// Parses one non-empty spec and never rejects input. An unknown type falls back to text, and a
    /// spec without '=' has no default (null).
    /// </summary>
    private static SettingDefinition ToSetting(string spec)
    {
        // Only the first '=' splits name from default, so "operator===" gives name "operator" with
        // default "==", and "operator=>" gives ">". The default runs verbatim to the end of the
        // spec, so "padChar= " yields a single space. A default can contain '=' or ':' but never
        // ';', because the list was already split on ';'.
        var eq = spec.IndexOf('=');
        var head = eq < 0 ? spec : spec[..eq];
        // Only the part before '=' is split on ':', which keeps colons inside a default intact. A
        // third part is ignored: "a:b:c" has type "b".
        var parts = head.Split(':');
        // The '!' must sit on the name, before ':'. "serverKey!:secret" is required and secret,
        // while "serverKey:secret!" yields type "secret!", which is neither required nor secret
        // and falls back to text.
        var required = parts[0].EndsWith('!');
        // TrimEnd removes every trailing '!', so "key!!" is the same as "key!".
        var settingName = parts[0].TrimEnd('!');
        // With no ':' the setting is plain text.
        var kind = parts.Length > 1 ? parts[1] : "text";
        // The label repeats the name. "secret" sets both IsSecret and the password type, and
        // "bool" maps to "boolean". "json" and "number" keep their names, and anything else
        // becomes "text". "name=" gives an empty default, not null.
        return new SettingDefinition
        {
            Name = settingName, Label = settingName, Required = required, IsSecret = kind == "secret",
            Type = kind switch { "bool" => "boolean", "secret" => "password", "json" => "json", "number" => "number", _ => "text" },
            DefaultValue = eq < 0 ? null : spec[(eq + 1)..]
        };
    }
}
