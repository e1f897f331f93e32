using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AlbeRo.Logger
{
    public static class FENBENOLogManager
    {
        /// <summary>
        /// Returns a logger named after the class whose code calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FENBENOLogger GetCurrentClassLogger()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new FENBENOLogger(type?.FullName ?? "Unknown");
        }
    }
}
