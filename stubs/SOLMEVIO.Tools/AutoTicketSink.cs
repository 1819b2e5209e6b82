// Stand-in for the AutoTicket Serilog sink. The AutoTicket error-report service is a server that
// can't be had here, so this plain sink sends nothing: it only notes each event on Serilog's SelfLog.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string? AppName { get; set; }
    public string? AppVersion { get; set; }
    public string? Environment { get; set; }
    public bool IncludeProperties { get; set; }
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration writeTo, string key,
        Action<AutoTicketSinkOptions>? configure, LogEventLevel restrictedToMinimumLevel)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return writeTo.Sink(new AutoTicketSink(options), restrictedToMinimumLevel);
    }

    private sealed class AutoTicketSink(AutoTicketSinkOptions options) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Debugging.SelfLog.WriteLine("AutoTicket stand-in, not sent ({0} {1}): {2}",
            options.AppName, options.AppVersion, logEvent.RenderMessage());
    }
}
