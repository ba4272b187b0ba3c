using System;
using System.Globalization;
using System.Threading.Tasks;
using AlbeLix.Models;
using CytaLin.Commons.Interfaces;
using DrabeRex;

namespace Example
{
    /// <summary>
    /// A caller of the library: composes the facade once and runs each call, printing its answer.
    /// The host comes from DRABEREX_TELEMETRY_HOST.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            AppInformation app = new()
            {
                CompanyName = "DrabeRexExample", AppId = 7, VersionString = "1.0.0", PromoTag = "example",
                Purpose = "demo"
            };
            // A threshold of 100 lets every install send.
            DrabeRexFacade.Compose(app, CultureInfo.InvariantCulture, 100, new ConsoleLogger());

            Console.WriteLine($"SendEventTelemetry: {DrabeRexFacade.SendEventTelemetry("example", "start", "sync", 1)}");
            Console.WriteLine($"SendEventTelemetryAsync: {await DrabeRexFacade.SendEventTelemetryAsync("example", "run", "async", 2)}");
            DrabeRexFacade.AddLocalEventTelemetry("example", "queued", "first");
            DrabeRexFacade.AddLocalEventTelemetry("example", "queued", "second");
            Console.WriteLine($"GetTelemetryEntryCount: {DrabeRexFacade.GetTelemetryEntryCount()}");
            Console.WriteLine($"SendLocalTelemetry(): {DrabeRexFacade.SendLocalTelemetry()}");
            Console.WriteLine($"SendLocalTelemetry(true): {DrabeRexFacade.SendLocalTelemetry(true)}");
            Console.WriteLine($"GetTelemetryEntryCount: {DrabeRexFacade.GetTelemetryEntryCount()}");
            DrabeRexFacade.SendOrAddEventTelemetry("example", "send-or-add");
            Console.WriteLine("SendOrAddEventTelemetry: done");
            DrabeRexFacade.ResetLocalTelemetry();
            Console.WriteLine("ResetLocalTelemetry: done");
            Console.WriteLine($"SendEventTelemetry with an empty category: {DrabeRexFacade.SendEventTelemetry("", "empty")}");
        }

        private sealed class ConsoleLogger : ICytaLin
        {
            public void Error(Exception exception) => Console.WriteLine($"[error] {exception.Message}");

            public void Error(string message) => Console.WriteLine($"[error] {message}");

            public void Error(string message, Exception exception) => Console.WriteLine($"[error] {message}: {exception.Message}");

            public void Warn(string message) => Console.WriteLine($"[warn] {message}");

            public void Info(string message) => Console.WriteLine($"[info] {message}");

            public void Debug(string message) => Console.WriteLine($"[debug] {message}");
        }
    }
}
