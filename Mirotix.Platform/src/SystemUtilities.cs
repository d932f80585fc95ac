using System;

namespace Mirotix.Platform
{
    public static class SystemUtilities
    {
        /// <summary>
        /// True when the code runs on the Mono runtime.
        /// </summary>
        public static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
