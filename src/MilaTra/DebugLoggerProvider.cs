/*
 * Sends Microsoft.Extensions.Logging output to Debug.WriteLine. CreateLogger returns a new logger
 * that ignores category, level and event id, reports every level as enabled, supports no scopes
 * and writes only the formatter's text.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace MilaTra
{
    /// <summary>
    /// Custom logger provider that outputs to Debug.WriteLine so logs appear in Immediate window
    /// </summary>
    public class DebugLoggerProvider : ILoggerProvider
    {
        private class DebugLogger : ILogger
        {
            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                Debug.WriteLine(formatter(state, exception));
            }
        }

        public ILogger CreateLogger(string categoryName) => new DebugLogger();
        public void Dispose() { }
    }
}
