/*
 * Builds a plain-text report of an exception: its type and top message once, then source, target,
 * message with stack trace, and Data entries for it and each inner exception.
 */
using System;

internal static class ExceptionHelper
{
    internal static string ToStringVerbose(this Exception ex)
    {
        string typeName = ex.GetType().FullName;
        Exception current = ex;

        string result = "Type: " + typeName + Environment.NewLine;
        result += "Message: " + ex.Message + Environment.NewLine + Environment.NewLine;

        // Walks the InnerException chain from outermost to innermost, stopping when it reaches
        // null.
        for (; current != null; current = current.InnerException)
        {
            // When TargetSite is null, both operands become empty, so the target reads just " / ".
            string target = current.TargetSite?.DeclaringType.FullName + " / " + current.TargetSite?.MetadataToken.ToString();
            string stackTrace = current.Message + Environment.NewLine + current.StackTrace;

            string data = "";
            if (current.Data != null)
            {
                foreach (object key in current.Data.Keys)
                {
                    // A null Data value prints as nothing after the colon.
                    data = data + key.ToString() + ": " + current.Data[key]?.ToString() + Environment.NewLine;
                }
            }

            result += "Source: " + current.Source + Environment.NewLine;
            result += "Target: " + target + Environment.NewLine;
            result += "Stack Trace: " + stackTrace + Environment.NewLine;
            result += "Data: " + Environment.NewLine + data;
            result += Environment.NewLine + Environment.NewLine;
        }

        return result;
    }
}
