/*
 * Detects Mono by looking up the Mono.Runtime type once and caching the result.
 */
using System;

namespace LanriDor
{
    public class PlatformHelper
    {
        private static Lazy<bool> evaluator = new Lazy<bool>(() => Type.GetType("Mono.Runtime") != null, true);

        public static bool IsRunningOnMono()
        {
            return evaluator.Value;
        }
    }
}
