/*
 * Enums for the chat conversation's progress state and the classified user intent.
 */
namespace Dalsavik.MachineLearning.Chat.Models;

public enum ConversationState
{
    Initial,
    ClarifyingIntent,
    FillingSlots,
    Confirming,
    Generating,
    Complete,
    TemplateList,
    TemplateSearch,
    WorkflowConfirmed,
    /// <summary>
    /// Confirmed shares WorkflowConfirmed's numeric value, so the two compare equal.
    /// </summary>
    Confirmed = WorkflowConfirmed
}

public enum IntentLabel
{
    MonitorDevice,
    ProcessFile,
    ScheduleTask,
    SendNotification,
    AnalyzeWithAI,
    SaveToDatabase,
    ConditionalLogic,
    DataTransform,
    MultiStep,
    Unknown
}
