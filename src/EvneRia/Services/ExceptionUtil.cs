/*
 * Two ways to turn an exception chain into text: the innermost message alone, or a full report.
 * The full report recurses through the chain, indenting each level by two more spaces and printing
 * type, message and stack trace for every exception. AggregateException is expanded into all of
 * its inner exceptions.
 */
using System;
using System.Text;

namespace EvneRia.Services
{
    public static class ExceptionUtil
    {
        /// <summary>The message of the innermost exception of the chain.</summary>
        public static string GetRootCauseMessage(Exception exception)
        {
            // The exception must not be null, since its InnerException is read at once.
            Exception root = exception;
            // For an AggregateException this follows InnerException, which is only its first inner
            // exception.
            while (root.InnerException != null)
            {
                root = root.InnerException;
            }
            return root.Message;
        }

        /// <summary>Type, message and stack trace of every exception in the chain, inner and aggregated ones included.</summary>
        public static string GetFullDetails(Exception exception)
        {
            var sb = new StringBuilder();
            AppendDetails(sb, exception, 0);
            return sb.ToString();
        }

        private static void AppendDetails(StringBuilder sb, Exception exception, int depth)
        {
            // Depth 2 gives four spaces, for example.
            string indent = new string(' ', depth * 2);
            sb.AppendLine($"{indent}{exception.GetType().FullName}: {exception.Message}");
            // StackTrace is null for an exception that was never thrown, so that line is left out.
            if (exception.StackTrace != null)
            {
                // Each line of the trace gets the indent, not only the first.
                sb.AppendLine(indent + exception.StackTrace.Replace(Environment.NewLine, Environment.NewLine + indent));
            }

            // Checked before InnerException, because an aggregate's InnerException is just the
            // first of InnerExceptions and would be printed twice.
            if (exception is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    sb.AppendLine($"{indent}--- Aggregated exception ---");
                    AppendDetails(sb, inner, depth + 1);
                }
            }
            else if (exception.InnerException != null)
            {
                sb.AppendLine($"{indent}--- Inner exception ---");
                AppendDetails(sb, exception.InnerException, depth + 1);
            }
        }
    }
}
