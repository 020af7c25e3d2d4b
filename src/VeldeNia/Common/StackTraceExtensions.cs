/*
 * Walks a System.Diagnostics.StackTrace frame by frame and builds one text line per frame from the
 * method's declaring type, name and parameter type names, plus the file and line when the frame
 * has them.
 */
using System.Diagnostics;
using System.Text;

namespace VeldeNia.Common
{
    public static class StackTraceExtensions
    {
        /// <summary>
        /// Formats the trace the way Unity's console prints one:
        /// "Type:Method(ParamTypes) (at file:line)", a frame per line.
        /// </summary>
        public static string CaptureUnityStack(this StackTrace trace)
        {
            var text = new StringBuilder();
            for (int i = 0; i < trace.FrameCount; ++i)
            {
                StackFrame frame = trace.GetFrame(i);
                var method = frame.GetMethod();
                // Frames with no resolvable method are dropped without leaving a blank line.
                if (method == null)
                {
                    continue;
                }

                if (method.DeclaringType != null)
                {
                    text.Append(method.DeclaringType.FullName).Append(':');
                }
                text.Append(method.Name).Append('(');
                var parameters = method.GetParameters();
                for (int p = 0; p < parameters.Length; ++p)
                {
                    if (p > 0)
                    {
                        text.Append(", ");
                    }
                    // Only short type names are used, e.g. a string parameter prints as String.
                    text.Append(parameters[p].ParameterType.Name);
                }
                text.Append(')');

                string file = frame.GetFileName();
                // When the trace holds no file information the name is null, and the "(at ...)"
                // part is left out.
                if (!string.IsNullOrEmpty(file))
                {
                    text.Append(" (at ").Append(file).Append(':').Append(frame.GetFileLineNumber()).Append(')');
                }
                text.Append('\n');
            }
            return text.ToString();
        }
    }
}
