// Replacement for Serilog.Sinks.Http: a batched sink that POSTs the events as JSON.
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog
{
    public static class HttpSinkExtensions
    {
        public static LoggerConfiguration Http(this LoggerSinkConfiguration loggerConfiguration, string requestUri, long? queueLimitBytes)
        {
            // This stub ignores queueLimitBytes, so its queue has no byte limit; the real
            // Serilog.Sinks.Http uses it to cap buffered events.
            return loggerConfiguration.Sink(new HttpSink { RequestUri = requestUri }, new BatchingOptions());
        }
    }

    public class HttpSink : IBatchedLogEventSink
    {
        private readonly JsonFormatter _formatter = new JsonFormatter(",");
        private readonly HttpClient _client = new HttpClient();

        public string RequestUri { get; set; }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var json = new StringWriter();
            foreach (var logEvent in batch)
            {
                _formatter.Format(logEvent, json);
            }

            var content = new StringContent("[" + json.ToString().TrimEnd(',') + "]", Encoding.UTF8, "application/json");
            (await _client.PostAsync(RequestUri, content)).EnsureSuccessStatusCode();
        }

        public Task OnEmptyBatchAsync() => Task.CompletedTask;
    }
}
