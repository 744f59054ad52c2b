/*
 * Turns one run's variable values into contrasted sets for input contrasting: values are copied,
 * compared with base values and with each other, redrawn at random where they clash, and converted
 * into CxsVariable edits. Values are compared only as strings, and redrawing writes into the
 * VariableValue objects passed in, so callers work on copies.
 */
using BelneLia.SimulationService.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BelneLia.SimulationService.Extraction
{
    internal static class ContrastInputHelper
    {
        /// <summary>
        /// Keeps each value that differs, as a string, from its base value and from every value
        /// accepted so far, compareValues included. The rest are queued and redrawn one at a time
        /// until none clashes. Accepted values come first in the result, then redrawn ones in their
        /// original order. Example: A = 5 with base 5 and B = 7 with base 3 gives B kept and A
        /// redrawn after it.
        /// </summary>
        public static List<VariableValue> PrepareVariablesForContrast(IEnumerable<VariableValue> variableValues, IEnumerable<VariableValue> compareValues = null)
        {
            var allRunValues = new List<VariableValue>();
            if (compareValues != null)
            {
                allRunValues.AddRange(compareValues);
            }

            var finalOutputs = new List<VariableValue>();
            var problematicValues = new Queue<VariableValue>();

            foreach (var variable in variableValues)
            {
                if (IsVarValueProblematicForContrast(variable, allRunValues))
                {
                    problematicValues.Enqueue(variable);
                }
                else
                {
                    finalOutputs.Add(variable);
                    allRunValues.Add(variable);
                }
            }

            if (problematicValues.Count > 0)
            {
                var random = new Random();
                while (problematicValues.Count > 0)
                {
                    var problematicValue = problematicValues.Dequeue();
                    var isResultFloat = IsVariableValueFloat(problematicValue);
                    var problemStilExistsForCurrentValue = false;
                    do
                    {
                        // Bounds are reparsed as invariant-culture floats on each try and clamped
                        // to ±999 before drawing.
                        var minVal = float.Parse(problematicValue.VariableDefinition.MinValue, CultureInfo.InvariantCulture);
                        var maxVal = float.Parse(problematicValue.VariableDefinition.MaxValue, CultureInfo.InvariantCulture);
                        EnsureNumberIsInRange(ref minVal);
                        EnsureNumberIsInRange(ref maxVal);

                        // Next excludes the upper bound; with min 0 and max 10 it gives 0 to 9, and
                        // thousandths from 0 to 9.999 for float variables, whose fractional minimum
                        // is rounded up, not cut off.
                        float result = isResultFloat
                            ? random.Next((int)Math.Ceiling(minVal * 1000), (int)(maxVal * 1000)) / 1000f
                            : random.Next((int)minVal, (int)maxVal);

                        // Stored in invariant form, e.g. 2.5 as "2.5"; a float draw of 3.000 is
                        // stored as "3".
                        problematicValue.Value = result.ToString(CultureInfo.InvariantCulture);
                        problemStilExistsForCurrentValue = IsVarValueProblematicForContrast(problematicValue, allRunValues);
                    } while (problemStilExistsForCurrentValue);
                    finalOutputs.Add(problematicValue);
                    allRunValues.Add(problematicValue);
                }
            }

            return finalOutputs;
        }

        /// <summary>
        /// Only the first run's values are used, as a new list holding the same objects; runs must
        /// contain at least one run.
        /// </summary>
        public static List<VariableValue> GetVariableValuesFromRuns(IEnumerable<Run> runs)
        {
            return new List<VariableValue>(runs.FirstOrDefault().VariableValues);
        }

        /// <summary>
        /// One edit per value, addressed by the definition's Identifier and carrying its Unit.
        /// </summary>
        public static List<CxsVariable> VariableValuesToCxsVariables(IEnumerable<VariableValue> variableValues)
        {
            var cxsVariables = new List<CxsVariable>();
            foreach (var variableValue in variableValues)
            {
                cxsVariables.Add(new CxsVariable()
                {
                    Value = variableValue.Value,
                    Unit = variableValue.VariableDefinition.Unit,
                    Path = variableValue.VariableDefinition.Identifier,
                });
            }
            return cxsVariables;
        }

        /// <summary>
        /// Makes new VariableValue objects with the same Value string and a shared
        /// VariableDefinition, so redrawing a copy leaves the source untouched.
        /// </summary>
        public static List<VariableValue> MakeVarValuesCopy(IEnumerable<VariableValue> variableValues)
        {
            var deepCopy = new List<VariableValue>();
            foreach (var currentValue in variableValues)
            {
                deepCopy.Add(new VariableValue
                {
                    Value = currentValue.Value,
                    VariableDefinition = currentValue.VariableDefinition
                });
            }
            return deepCopy;
        }

        /// <summary>
        /// A variable is float when its value, maximum or minimum text contains a '.'; value 5 with
        /// min 0 and max 10.5 is float.
        /// </summary>
        private static bool IsVariableValueFloat(VariableValue variableValue)
        {
            if (variableValue.Value.IndexOf('.') != -1) return true;
            if (variableValue.VariableDefinition.MaxValue.IndexOf('.') != -1) return true;
            if (variableValue.VariableDefinition.MinValue.IndexOf('.') != -1) return true;
            return false;
        }

        /// <summary>
        /// Uses ordinal string equality, so 1 and 1.0 count as different values.
        /// </summary>
        private static bool IsVarValueProblematicForContrast(VariableValue variableValue, IEnumerable<VariableValue> otherVariableValues)
        {
            string variableValueStringified = variableValue.Value;

            if (string.Equals(variableValue.VariableDefinition.BaseValue, variableValueStringified))
            {
                return true;
            }

            foreach (var otherValues in otherVariableValues)
            {
                if (string.Equals(otherValues.Value, variableValueStringified))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps to -999..999, which keeps the scaled float bounds near ±999000 when cast to int.
        /// </summary>
        internal static void EnsureNumberIsInRange(ref float number)
        {
            if (number < -999f) number = -999f;
            if (number > 999f) number = 999f;
        }
    }
}
