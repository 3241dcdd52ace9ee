/*
 * Runs workflow steps that convert one number between units. The abstract base reads the number
 * from the node's "value" setting, or from the resolved upstream input when that setting is blank.
 * It then requires non-blank "from" and "to" units and reads a precision. In Determinism mode it
 * echoes the input; otherwise it calls the subclass's Convert, rounds the result and wraps it in a
 * StepOutcome. Five sealed subclasses each pair the "unit" connector with one capability and one
 * UnitConversionHelpers method, while the generic executor instead evaluates a formula in 'x' and
 * reads its input more simply.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Dalsavik.Core.Connectors;
using ExecutionContext = Dalsavik.Core.Engine.ExecutionContext;
using ExecutionMode = Dalsavik.Core.Engine.ExecutionMode;

namespace Dalsavik.Connector.Unit
{
    /// <summary>
    /// Base for all typed unit converter executors. Derived classes supply the
    /// conversion logic; this base handles null / invalid-input gracefully.
    /// </summary>
    public abstract class UnitConverterExecutorBase : CapabilityExecutor
    {
        /// <summary>
        /// Perform the actual conversion. <paramref name="from"/> and
        /// <paramref name="to"/> are non-blank strings.
        /// </summary>
        protected abstract double Convert(double value, string from, string to);

        /// <summary>
        /// The value is checked before the units, so a step missing both reports only the
        /// numeric-value error.
        /// </summary>
        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            // --- value ---
            if (!TryReadValue(node, ctx, out double value, out string? valueError))
                return Task.FromResult(Fail(node, valueError!));

            // --- from / to ---
            string from = UnitConversionHelpers.S(node, "from", "");
            string to = UnitConversionHelpers.S(node, "to", "");

            // This check is what guarantees Convert's precondition that both unit strings are
            // non-blank.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                return Task.FromResult(Fail(node, "Both 'from' and 'to' units are required."));

            // 6 is passed as the fallback precision for nodes that do not set one.
            int precision = UnitConversionHelpers.ParsePrecision(node, 6);

            // Determinism mode: echo values so replay never changes behaviour.
            if (ctx.ExecutionMode == ExecutionMode.Determinism)
                return Task.FromResult(Ok(node, new
                {
                    success = true,
                    value,
                    from,
                    to,
                    result = value,
                    deterministic = true
                }));

            try
            {
                // Both Convert and Round run inside the try, so an exception from either is caught
                // below.
                double result = UnitConversionHelpers.Round(Convert(value, from, to), precision);
                // In this output "value" holds the converted number and "input" the original. The
                // Determinism output above instead keeps the original in "value" and adds
                // "result".
                return Task.FromResult(Ok(node, new
                {
                    success = true,
                    value = result,
                    from,
                    to,
                    input = value
                }));
            }
            catch (Exception ex)
            {
                // Every exception is logged as a warning with the node id and turned into a
                // user-facing failure that carries the exception, unlike Fail, which carries only
                // a message.
                Logger.LogWarning(ex, "[unit] Conversion failed for node '{NodeId}'.", node.NodeId);
                return Task.FromResult(FailUser(
                    node,
                    "Unable to convert between the selected units. Check the from/to values.",
                    ex,
                    Microsoft.Extensions.Logging.LogLevel.Warning));
            }
        }

        // -------------------------------------------------------------------
        // Resolution helpers
        // -------------------------------------------------------------------

        private bool TryReadValue(NodeInstance node, ExecutionContext ctx, out double value, out string? error)
        {
            // Both out parameters are assigned before any return path, as C# requires.
            error = null;
            value = 0;

            // An explicit "value" setting takes precedence; upstream input is consulted only when
            // the setting is blank or whitespace.
            string raw = UnitConversionHelpers.S(node, "value", "");
            if (string.IsNullOrWhiteSpace(raw))
            {
                // An extracted number is turned back into invariant text so both sources share the
                // single parse below. For example, an upstream dictionary holding "value" = 12.5
                // becomes "12.5" and then 12.5.
                double? extracted = ExtractNumeric(ResolveInput(node, ctx));
                if (extracted is not null)
                    raw = extracted.Value.ToString(CultureInfo.InvariantCulture);
            }

            // NumberStyles.Float allows a sign, a decimal point and an exponent but not group
            // separators. So "1e3" parses as 1000, while "3,5" or "abc" produces the error.
            if (string.IsNullOrWhiteSpace(raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                error = "A numeric value is required.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pulls a numeric value out of a resolved upstream input.
        /// Supports: double, float, int, long, decimal directly; numeric strings;
        /// and dictionaries / anonymous objects that carry a well-known key.
        /// </summary>
        private double? ExtractNumeric(object? input)
        {
            // Null input returns null, which makes TryReadValue report that a numeric value is
            // required.
            if (input is null) return null;

            // Direct numeric types
            switch (input)
            {
                // float, int and long widen to double, and decimal is cast explicitly.
                case double d: return d;
                case float f: return f;
                case int i: return i;
                case long l: return l;
                case decimal m: return (double)m;
            }

            // Numeric string
            if (input is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double sv))
                return sv;

            // Dictionary / IDictionary — check common output keys in priority order
            if (input is IDictionary dict)
            {
                // Keys are tried in this order, and the first one whose value itself yields a
                // number wins, through recursion. For example, with "value" = "n/a" and "result" =
                // "7", the "n/a" fails every branch and gives null, so "result" supplies 7.
                foreach (string key in new[] { "value", "result", "temperature", "payload", "reading" })
                {
                    if (dict.Contains(key) && ExtractNumeric(dict[key]) is double v)
                        return v;
                }
            }

            // JSON fallback — catches anonymous objects and unknown input shapes
            try
            {
                // A string reaching here has already failed the numeric parse, so it is parsed as
                // JSON text, such as {"reading": 3} giving 3. Any other object is serialized
                // first, which is how anonymous objects get their properties checked.
                string json = input is string sn ? sn : JsonSerializer.Serialize(input);
                using var doc = JsonDocument.Parse(json);

                // Try root-level number first (e.g. just 42)
                if (doc.RootElement.ValueKind == JsonValueKind.Number &&
                    doc.RootElement.TryGetDouble(out double rootVal))
                    return rootVal;

                // This list differs from the dictionary list above in lacking "payload". Only
                // properties whose JSON kind is Number are accepted, so {"value": "5"} yields
                // nothing here.
                foreach (string key in new[] { "value", "result", "temperature", "reading" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var p) &&
                        p.ValueKind == JsonValueKind.Number &&
                        p.TryGetDouble(out double jv))
                        return jv;
                }
            }
            catch (Exception ex)
            {
                // Invalid JSON, and a property lookup on a root that is not an object, both land
                // here, are logged at debug level only, and fall through to null.
                Logger.LogDebug(ex, "[unit] ExtractNumeric JSON parse failed.");
            }

            return null;
        }

        // -------------------------------------------------------------------
        // StepOutcome factories
        // -------------------------------------------------------------------

        private static StepOutcome Ok(NodeInstance n, object output)
            => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

        private static StepOutcome Fail(NodeInstance n, string msg)
            => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
    }

    /// <summary>
    /// Converts a value by evaluating a formula that uses 'x' as the input variable.
    /// </summary>
    public sealed class UnitConvertGenericExecutor : CapabilityExecutor
    {
        /// <summary>
        /// All executors here share the "unit" connector id and are distinguished only by
        /// CapabilityId.
        /// </summary>
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertGeneric";

        public override Task<StepOutcome> ExecuteAsync(
            NodeInstance node,
            DeviceInstance device,
            ExecutionContext ctx,
            CancellationToken ct)
        {
            // The formula is validated before the value, so a missing formula is reported first.
            string formula = UnitConversionHelpers.S(node, "formula", "");
            if (string.IsNullOrWhiteSpace(formula))
                return Task.FromResult(Fail(node, "Formula is required."));

            if (!TryReadValue(node, ctx, out double value, out string? valueError))
                return Task.FromResult(Fail(node, valueError!));

            int precision = UnitConversionHelpers.ParsePrecision(node, 6);

            // Determinism mode skips evaluating the formula and echoes the input as both "value"
            // and "input".
            if (ctx.ExecutionMode == ExecutionMode.Determinism)
                return Task.FromResult(Ok(node, new
                {
                    success = true,
                    value,
                    formula,
                    input = value,
                    deterministic = true
                }));

            try
            {
                // The formula is evaluated with x bound to the resolved value, then rounded to the
                // requested precision.
                double result = UnitConversionHelpers.Round(UnitConversionHelpers.EvaluateFormula(formula, value), precision);
                return Task.FromResult(Ok(node, new
                {
                    success = true,
                    value = result,
                    formula,
                    input = value
                }));
            }
            catch (System.ArgumentException ex)
            {
                // An ArgumentException is treated as a malformed formula: it is logged at debug
                // level and returned as a plain failure without the exception. Any other error
                // goes to the warning path below.
                Logger.LogDebug(ex, "[unit.convertGeneric] Invalid formula for node '{NodeId}'.", node.NodeId);
                return Task.FromResult(Fail(
                    node,
                    "The conversion formula is invalid. Use 'x' as the input variable and check the syntax."));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[unit.convertGeneric] Formula evaluation failed for node '{NodeId}'.", node.NodeId);
                return Task.FromResult(FailUser(
                    node,
                    "Unable to evaluate the conversion formula. Check the formula syntax.",
                    ex,
                    Microsoft.Extensions.Logging.LogLevel.Warning));
            }
        }

        /// <summary>
        /// Unlike the base class's reader, this one has no dictionary or JSON handling. A double is
        /// used directly, and anything else must have a ToString that parses under the invariant
        /// culture. An int 5 becomes 5, but a dictionary's ToString does not parse, so the step
        /// fails.
        /// </summary>
        private bool TryReadValue(NodeInstance node, ExecutionContext ctx, out double value, out string? error)
        {
            error = null;
            value = 0;

            string raw = UnitConversionHelpers.S(node, "value", "");
            if (string.IsNullOrWhiteSpace(raw))
            {
                object? input = ResolveInput(node, ctx);
                if (input is double d)
                    raw = d.ToString(CultureInfo.InvariantCulture);
                else if (input is not null && double.TryParse(input.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                    raw = parsed.ToString(CultureInfo.InvariantCulture);
            }

            if (string.IsNullOrWhiteSpace(raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                error = "A numeric value is required.";
                return false;
            }

            return true;
        }

        private static StepOutcome Ok(NodeInstance n, object output)
            => StepOutcome.Ok(n.NodeId, n.NodeType, n.Label, output);

        private static StepOutcome Fail(NodeInstance n, string msg)
            => StepOutcome.Fail(n.NodeId, n.NodeType, n.Label, msg);
    }

    // -----------------------------------------------------------------------
    // Typed converter executors — one class per unit category
    // -----------------------------------------------------------------------

    /// <summary>
    /// Converts between temperature units.
    /// </summary>
    public sealed class UnitConvertTemperatureExecutor : UnitConverterExecutorBase
    {
        /// <summary>
        /// This capability id together with "unit" identifies the temperature converter.
        /// </summary>
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertTemperature";

        /// <summary>
        /// The unit strings are passed through as entered; they are interpreted only by
        /// UnitConversionHelpers, and any exception it throws becomes the base class's generic
        /// conversion failure.
        /// </summary>
        protected override double Convert(double value, string from, string to) =>
            UnitConversionHelpers.ConvertTemperature(value, from, to);
    }

    /// <summary>
    /// Converts between pressure units.
    /// </summary>
    public sealed class UnitConvertPressureExecutor : UnitConverterExecutorBase
    {
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertPressure";

        /// <summary>
        /// Forwards directly to the pressure helper; rounding and the Determinism echo are handled
        /// by the base class.
        /// </summary>
        protected override double Convert(double value, string from, string to) =>
            UnitConversionHelpers.ConvertPressure(value, from, to);
    }

    /// <summary>
    /// Converts between length units.
    /// </summary>
    public sealed class UnitConvertLengthExecutor : UnitConverterExecutorBase
    {
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertLength";

        /// <summary>
        /// Forwards directly to the length helper with the non-blank units checked by the base
        /// class.
        /// </summary>
        protected override double Convert(double value, string from, string to) =>
            UnitConversionHelpers.ConvertLength(value, from, to);
    }

    /// <summary>
    /// Converts between volume units.
    /// </summary>
    public sealed class UnitConvertVolumeExecutor : UnitConverterExecutorBase
    {
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertVolume";

        /// <summary>
        /// Forwards directly to the volume helper; the base class catches and logs any failure.
        /// </summary>
        protected override double Convert(double value, string from, string to) =>
            UnitConversionHelpers.ConvertVolume(value, from, to);
    }

    /// <summary>
    /// Converts between weight / mass units.
    /// </summary>
    public sealed class UnitConvertWeightExecutor : UnitConverterExecutorBase
    {
        public override string ConnectorId => "unit";
        public override string CapabilityId => "convertWeight";

        /// <summary>
        /// Forwards directly to the weight helper, following the same pattern as the other typed
        /// converters.
        /// </summary>
        protected override double Convert(double value, string from, string to) =>
            UnitConversionHelpers.ConvertWeight(value, from, to);
    }
}
