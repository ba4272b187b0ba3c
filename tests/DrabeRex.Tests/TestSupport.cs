/*
 * Supplies the helpers the telemetry tests share: an in-process telemetry server and a one-shot
 * HTTP listener, a fixed-code endpoint, a recording logger and per-test temporary folders. Parts
 * joins local telemetry and registration services over one folder and builds TelemetryManager
 * instances from them. Tests then inspect the same service objects the manager uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeLix.Models;
using CytaLin.Commons.Interfaces;
using DrabeRex.Model.Telemetry;
using DrabeRex.Model.Telemetry.Local;
using DrabeRex.Model.Telemetry.Remote;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Telemetry.Remote.Interfaces;
using DrabeRex.Model.Telemetry.Remote.Models;
using PrinoTia.Model.Providers;
using PrinoTia.Model.Registration.Local;
using TelemetryServer;
using Xunit;

// The facade and TelemetryManager share static state (composition, flow-id threshold).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrabeRex.Tests
{
    /// <summary>
    /// The access token and hash secret that DrabeRexFacade and RemoteTelemetryEndpoint hold.
    /// </summary>
    internal static class Secrets
    {
        /// <summary>
        /// Default token for both RunningServer and Parts.Manager(host), so client and server agree
        /// unless a test passes another.
        /// </summary>
        public const string Token = "***REMOVED***";
        public const string HashSecret = "HASH_SALT_PLACEHOLDER";
    }

    /// <summary>
    /// Each call appends one line prefixed with its level, letting tests count what was logged.
    /// </summary>
    internal sealed class RecordingLogger : ICytaLin
    {
        public List<string> Messages { get; } = new();

        public void Error(Exception exception) => Messages.Add("error " + exception.Message);

        public void Error(string message) => Messages.Add("error " + message);

        public void Error(string message, Exception exception) => Messages.Add($"error {message} {exception.Message}");

        public void Warn(string message) => Messages.Add("warn " + message);

        public void Info(string message) => Messages.Add("info " + message);

        public void Debug(string message) => Messages.Add("debug " + message);
    }

    /// <summary>
    /// The stand-in telemetry server on a free port, with what it prints.
    /// </summary>
    internal sealed class RunningServer : IDisposable
    {
        /// <summary>
        /// Collects what the server prints; tests search it and split it on newlines to count
        /// refusals.
        /// </summary>
        private readonly StringWriter _output = new();
        private readonly Server _server;

        public RunningServer(int requestsPerMinute = 1000, string token = Secrets.Token)
        {
            // Port 0 is passed, and Host reads the actual port back from _server.Port.
            _server = new Server(0, token, Secrets.HashSecret, requestsPerMinute, _output);
            _server.Start();
        }

        /// <summary>
        /// The base address a RemoteTelemetryEndpoint is given, including the /v1 path.
        /// </summary>
        public string Host => $"http://127.0.0.1:{_server.Port}/v1";

        public string Log
        {
            get { lock (_output) return _output.ToString(); }
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// A folder of the test run, removed afterwards.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets its own uniquely named folder, so tests never share a store or a
        /// registration file.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("draberex-").FullName;

        /// <summary>
        /// Deletes recursively, taking the files the services wrote with it.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// A remote endpoint that answers every request with one status code.
    /// </summary>
    internal sealed class FixedCodeEndpoint : IRemoteTelemetryEndpoint
    {
        private readonly int _code;

        public FixedCodeEndpoint(int code) => _code = code;

        /// <summary>
        /// The empty strings and empty header list mean no Retry-After header ever comes back from
        /// this endpoint.
        /// </summary>
        public RemoteEndpointResponse Request(RemoteEndpointRequest request, RemoteRequestType remoteRequestType) =>
            new(_code, string.Empty, string.Empty, Array.Empty<RestSharp.Parameter>());

        /// <summary>
        /// The async form returns the synchronous answer as a completed task.
        /// </summary>
        public Task<RemoteEndpointResponse> RequestAsync(RemoteEndpointRequest request, RemoteRequestType remoteRequestType,
            CancellationToken cancellationToken) => Task.FromResult(Request(request, remoteRequestType));
    }

    /// <summary>
    /// A server on a free port that answers one request with a fixed status code and body.
    /// </summary>
    internal sealed class FixedAnswerServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Host { get; }

        public FixedAnswerServer(int code, string body)
        {
            // HttpListener prefixes must end in "/", hence the trailing slash.
            Host = $"http://127.0.0.1:{Server.FreePort()}/";
            _listener.Prefixes.Add(Host);
            _listener.Start();
            // Serves exactly one request in the background; a second request would go unanswered.
            _ = Task.Run(async () =>
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                context.Response.StatusCode = code;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The parts that Compose joins, over a folder of the test run.
    /// </summary>
    internal sealed class Parts
    {
        /// <summary>
        /// Shared by ManagerTests' Point and by the host overload below, so events and the endpoint
        /// use the same app id and version.
        /// </summary>
        public static readonly AppInformation App = new()
        {
            CompanyName = "DrabeRexTests", AppId = 3, VersionString = "2.1.0", PromoTag = "tests", Purpose = "test"
        };

        public LocalTelemetryService Local { get; }
        public LocalRegistrationService Registration { get; }

        public Parts(string folder)
        {
            // Both services sit over the same folder, and each manager built from this Parts
            // receives these same instances, so state set through Local or Registration is what
            // the manager sees.
            Local = new LocalTelemetryService(new LocalTelemetryEndpoint(folder), null!);
            Registration = new LocalRegistrationService(new LocalRegistrationEndpoint(folder), new RegistrationTimeProvider());
        }

        /// <summary>
        /// The default threshold of 100 is the highest accepted value.
        /// </summary>
        public TelemetryManager Manager(IRemoteTelemetryEndpoint endpoint, int flowIdThreshold = 100, bool isDebug = false) =>
            new(new RemoteTelemetryService(endpoint, null!), Local, Registration, flowIdThreshold, null!, isDebug);

        /// <summary>
        /// Wraps the host in a real RemoteTelemetryEndpoint with App and the token, then builds the
        /// manager as above.
        /// </summary>
        public TelemetryManager Manager(string host, string token = Secrets.Token, int flowIdThreshold = 100, bool isDebug = false) =>
            Manager(new RemoteTelemetryEndpoint(App, host, token), flowIdThreshold, isDebug);
    }
}
