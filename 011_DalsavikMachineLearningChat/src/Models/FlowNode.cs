/*
 * Defines the classifier input as a text and label pair, and its output as a predicted label with
 * a score array, for intent classification.
 */
using System.Text.Json.Serialization;

namespace Dalsavik.MachineLearning.Chat.Models;

public class IntentInput
{
    public string Text { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class IntentPrediction
{
    public string PredictedLabel { get; set; } = string.Empty;
    public float[] Score { get; set; } = Array.Empty<float>();
}
