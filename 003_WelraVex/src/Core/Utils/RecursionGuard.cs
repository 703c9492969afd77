using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelraVex.Utils
{
    /// <summary>
    /// Enables tracking of recursive state without managing additional flags 
    /// and without needing to pass execution state around. 
    /// </summary>
    internal class RecursionGuard
    {
        /// <summary>
        /// Returns true if a method with the caller's name appears on the stack more than maxDepth times.
        /// </summary>
        public static bool IsCallerTooDeep(int maxDepth = 2, [CallerMemberName] string caller = null)
        {
            if (caller == null) return false;
            StackFrame[] frames = new StackTrace(0, false).GetFrames();
            if (frames == null) return false;

            int depth = 0;
            foreach (StackFrame frame in frames)
            {
                MethodBase method = frame.GetMethod();
                if (method != null && method.Name == caller)
                {
                    depth++;
                    if (depth > maxDepth) return true;
                }
            }

            return false;
        }
    }
}
