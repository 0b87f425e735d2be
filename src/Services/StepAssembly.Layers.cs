/*
 * Recognises step-product layers: the step layer itself, or any layer whose name begins with it
 * plus an underscore. Case is ignored in both tests.
 */
using System;

namespace Peltaren.Services
{
    public static partial class StepAssembly
    {
        /// <summary>步骤产物所在的图层（StepLineArt 写入的字面值与此相同）。</summary>
        public const string StepLayer = "PELTAREN_STEP";

        /// <summary>步骤产物层：PELTAREN_STEP 本身及其 PELTAREN_STEP_* 附属层（预览、线稿、隐藏线、五金号）。</summary>
        public static bool IsProductLayer(string layer)
        {
            if (string.IsNullOrEmpty(layer)) return false;
            // A name like PELTAREN_STEPX fails both tests, because the underscore is required.
            return layer.Equals(StepLayer, StringComparison.OrdinalIgnoreCase)
                || layer.StartsWith(StepLayer + "_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
