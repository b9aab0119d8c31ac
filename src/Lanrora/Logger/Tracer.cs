/*
 * Sends trace lines through System.Diagnostics.Trace under the tracer's name, each prefixed with
 * its TraceKind. The error helpers add their own prefix and go through Trace at Info kind, except
 * UninterestingError, which uses Debug. Block returns a disposable that traces a start line and an
 * end line around a using statement.
 */
namespace Lanrora.Logger
{
    using System;

    public enum TraceKind
    {
        Info,
        Debug,
        Poll
    }

    /// <summary>
    /// Writes through System.Diagnostics.Trace, under the tracer's name as category, so a host's
    /// listener sees it.
    /// </summary>
    public class Tracer
    {
        public static readonly Tracer Rade = new Tracer("Rade");

        private readonly string name;

        public Tracer(string name)
        {
            this.name = name;
        }

        public void Trace(string format, params object[] args)
        {
            Trace(TraceKind.Info, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            // Each line reads kind, colon, text, e.g. "Info: > Refresh" for the start of a block,
            // with the tracer's name as category.
            System.Diagnostics.Trace.WriteLine(kind + ": " + Format(format, args), name);
        }

        public IDisposable Block(string format, params object[] args)
        {
            return Block(TraceKind.Info, format, args);
        }

        public IDisposable Block(TraceKind kind, string format, params object[] args)
        {
            return new TraceBlock(this, kind, Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            // The text is formatted once here and passed on with no arguments, so braces it
            // contains are written as they are.
            Trace("Error: " + Format(format, args));
        }

        public void Error(Exception e, string format, params object[] args)
        {
            // The exception's full ToString, with its stack, is appended; NetworkError appends
            // only its Message.
            Trace("Error: " + Format(format, args) + ": " + e);
        }

        public void NetworkError(Exception e, string format, params object[] args)
        {
            Trace("Network error: " + Format(format, args) + ": " + e.Message);
        }

        public void UninterestingError(Exception e, string format, params object[] args)
        {
            Trace(TraceKind.Debug, "Ignored error: " + Format(format, args) + ": " + e.Message);
        }

        public void AssertFailed(string message)
        {
            Trace("Assert failed: " + message);
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is returned as is, so "{x}" in a plain message is not
            // parsed and can't throw.
            return args == null || args.Length == 0 ? format : String.Format(format, args);
        }

        private class TraceBlock : IDisposable
        {
            private readonly Tracer tracer;
            private readonly TraceKind kind;
            private readonly string text;

            internal TraceBlock(Tracer tracer, TraceKind kind, string text)
            {
                this.tracer = tracer;
                this.kind = kind;
                this.text = text;
                tracer.Trace(kind, "> " + text);
            }

            public void Dispose()
            {
                tracer.Trace(kind, "< " + text);
            }
        }
    }
}
