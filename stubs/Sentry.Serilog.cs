// Replacement for Sentry.Serilog: a Serilog sink that hands on to the Sentry SDK.
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; }
        public LogEventLevel MinimumEventLevel { get; set; }
    }

    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration loggerConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure(options);
            SentrySdk.Init(options);
            return loggerConfiguration.Sink(new SentrySink { Options = options });
        }
    }

    public class SentrySink : ILogEventSink, IDisposable
    {
        public SentrySerilogOptions Options { get; set; }

        public void Emit(LogEvent logEvent)
        {
            var level = (SentryLevel)Math.Max(0, (int)logEvent.Level - 1);
            var message = logEvent.RenderMessage();
            if (logEvent.Level >= Options.MinimumEventLevel)
            {
                SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception) { Message = message, Level = level });
            }
            else if (logEvent.Level >= Options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, level: (BreadcrumbLevel)(level - 1));
            }
        }

        public void Dispose() => SentrySdk.Close();
    }
}
