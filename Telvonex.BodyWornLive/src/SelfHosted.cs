/*
 * Drives a separate connector process for each operation. Each call starts the process, writes one
 * JSON command built from the shared server config to its standard input and closes it, copies its
 * standard error into an optional debug stream, and reads results from its standard output. Events
 * arrive as newline-delimited JSON whose first line must report connection status. Frames arrive
 * as a length-prefixed JSON header listing sources, followed by 13-byte-headed records; MKV is
 * handed back as the raw output stream; activation and probing judge success by exit code. The
 * frame and MKV paths start a fresh process when a run exits with 1, throw on 2 and stop
 * otherwise, and cancellation kills a process still alive one second after the token fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Holds only immutable settings, so one instance can serve many concurrent calls; each call
    /// owns its own connector process and streams.
    /// </summary>
    public class SelfHosted : ILiveStreamer
    {
        /// <summary>
        /// Server address, TLS map and auth map under the keys "addr", "tls" and "auth"; the same
        /// dictionary is embedded as "config" in every command sent to a connector.
        /// </summary>
        private readonly Dictionary<string, object> _config;
        /// <summary>
        /// When set, element 0 is the executable and the rest become quoted arguments; when null
        /// the default connector path is used with no arguments.
        /// </summary>
        private readonly IReadOnlyList<string>? _connectorCommand;
        /// <summary>
        /// Passed to the connector as numbered environment variables rather than in the JSON
        /// command.
        /// </summary>
        private readonly IDictionary<string, string>? _httpHeaders;

        /// <summary>
        /// Private so that validation in Create always runs before an instance exists.
        /// </summary>
        private SelfHosted(
            Dictionary<string, object> config,
            IReadOnlyList<string>? connectorCommand,
            IDictionary<string, string>? httpHeaders)
        {
            _config = config;
            _connectorCommand = connectorCommand;
            _httpHeaders = httpHeaders;
        }

        /// <summary>
        /// Initializes a new <see cref="SelfHosted"/> instance.
        /// </summary>
        /// <param name="apiServerAddress">The address of the self-hosted API server, e.g. hostname:port.</param>
        /// <param name="tlsOptions">Options for controlling the TLS connection to the API server.</param>
        /// <param name="authentication">The authentication to use for connecting to the API server.</param>
        /// <param name="connectorCommand">
        /// Optional. The command line to use when starting the D-Bus connector. This is an
        /// advanced feature that should normally not be used.
        /// </param>
        /// <param name="httpHeaders">
        /// Optional. Additional HTTP headers to use during initial HTTP request. This can be useful
        /// for example if the API server is accessed via a reverse proxy that requires an X-Auth-Token.
        /// </param>
        public static ILiveStreamer Create(
            string apiServerAddress,
            TlsOptions tlsOptions,
            Authentication authentication,
            IReadOnlyList<string>? connectorCommand = null,
            IDictionary<string, string>? httpHeaders = null)
        {
            if (apiServerAddress == null)
            {
                throw new ArgumentNullException(nameof(apiServerAddress));
            }
            if (tlsOptions == null)
            {
                throw new ArgumentNullException(nameof(tlsOptions));
            }
            if (authentication == null)
            {
                throw new ArgumentNullException(nameof(authentication));
            }
            // An empty list is rejected because CreateConnectorExecution reads element 0 as the
            // executable name, which would fail only at process start.
            if (connectorCommand != null && !connectorCommand.Any())
            {
                throw new ArgumentException("Connector command list must not be empty.", nameof(connectorCommand));
            }
            // TLS and authentication are converted to plain maps once here, so later commands just
            // serialize the stored dictionary.
            return new SelfHosted(
                new Dictionary<string, object>
                {
                    ["addr"] = apiServerAddress,
                    ["tls"] = tlsOptions.ToSelfHostedTlsMap(),
                    ["auth"] = authentication.ToSelfHostedAuthMap(),
                },
                connectorCommand,
                httpHeaders);
        }

        /// <summary>
        /// Gets an object that can be asynchronously enumerated to retrieve live streaming events.
        /// </summary>
        /// <param name="debugOutput">
        /// Optional. A stream to which debug/logging output will be written.
        /// </param>
        public IAsyncEnumerable<LiveEvent> GetEventsAsync(Stream? debugOutput = null, CancellationToken cancellationToken = default)
        {
            // Returns the options-based iterator directly; nothing starts until the caller begins
            // enumerating.
            return GetEventsWithOptionsAsync(new EventsOptions { DebugOutput = debugOutput }, cancellationToken);
        }

        /// <summary>
        /// Gets an object that provides frame sources and can be asynchronously enumerated  to retrieve live streaming frames.
        /// </summary>
        /// <param name="device">The device from which live frames will be streamed.</param>
        /// <param name="session">The session ID for this streaming session.</param>
        /// <param name="videoOptions">Options for receiving video frames.</param>
        /// <param name="audioOptions">Options for receiving audio frames.</param>
        /// <param name="debugOutput">
        /// Optional. A stream to which debug/logging output will be written.
        /// </param>
        public async Task<IFrames> GetFramesAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default)
        {
            // These checks run at call time because this method is a plain async method, unlike
            // the iterator methods whose checks wait for the first MoveNextAsync.
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            if (videoOptions == null)
            {
                throw new ArgumentNullException(nameof(videoOptions));
            }
            if (audioOptions == null)
            {
                throw new ArgumentNullException(nameof(audioOptions));
            }
            // The first connector is started and its header read before returning, so Sources is
            // populated immediately; later reconnections replace the process but not these
            // sources.
            var internalFrameProvider = await GetInternalFrameProviderAsync(
                device,
                session,
                videoOptions,
                audioOptions,
                debugOutput,
                cancellationToken).ConfigureAwait(false);

            // The frames sequence takes over the already-started provider and awaits its process
            // exit and debug copying when enumeration ends.
            return new FrameProvider(
                internalFrameProvider.Sources,
                GetFramesWithReconnectionAsync(
                        device,
                        session,
                        videoOptions,
                        audioOptions,
                        debugOutput,
                        internalFrameProvider,
                        cancellationToken));
        }

        /// <summary>
        /// Starts one connector run for raw frames and returns once the source header has been
        /// read, leaving the stream positioned at the first frame record.
        /// </summary>
        private async Task<InternalFrameProvider> GetInternalFrameProviderAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput,
            CancellationToken cancellationToken)
        {
            // Order matters: the process must exist before its stderr can be copied, and the
            // command must be written before the connector will emit a header.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            var debugOutputTask = GetDebugOutputTask(debugOutput, connectorExecution);
            SendAttachCommand(connectorExecution, "frames", device, session, videoOptions, audioOptions);

            var sources = await ReadFramesHeaderAsync(
                    connectorExecution.StdOut,
                    cancellationToken
                ).ConfigureAwait(false);

            return new InternalFrameProvider(
                sources,
                connectorExecution.StdOut,
                connectorExecution.Completion,
                debugOutputTask,
                cancellationToken);
        }

        /// <summary>
        /// Always starts a copy loop, discarding into Stream.Null when no debug stream is given, so
        /// the connector's stderr is always read; a full, unread stderr pipe can stall a child
        /// process.
        /// </summary>
        private Task? GetDebugOutputTask(Stream? debugOutput, ConnectorExecution connectorExecution)
        {
            return ProcessDebugOutputAsync(connectorExecution.StdErr, debugOutput ?? Stream.Null);
        }

        /// <summary>
        /// Any media value other than "video", including a missing one, is treated as audio;
        /// missing numbers default to 0 and missing strings to "".
        /// </summary>
        private Source ParseSource(JsonElement e)
        {
            var mediaStr = GetStringProperty(e, "media");
            var mediaKey = (mediaStr == "video") ? MediaKey.Video : MediaKey.Audio;
            var encoding = GetStringProperty(e, "encoding");
            var payload = GetInt32Property(e, "payload");
            var clock = GetInt32Property(e, "clock");
            var sprop = GetStringProperty(e, "sprop");
            int? channels = null;
            // Channel count is only read for audio sources; video sources keep null.
            if (mediaKey == MediaKey.Audio)
            {
                channels = GetInt32Property(e, "channels");
            }
            return new Source(mediaKey, encoding, payload, clock, sprop, channels);
        }

        /// <summary>
        /// Header layout: a 4-byte big-endian length followed by that many bytes of UTF-8 JSON
        /// holding a "sources" array.
        /// </summary>
        private async Task<Source[]> ReadFramesHeaderAsync(
            Stream stream,
            CancellationToken cancellationToken)
        {
            var headerLenBytes = new byte[4];
            await ReadExactlyAsync(stream, headerLenBytes, cancellationToken)
                  .ConfigureAwait(false);

            // The prefix is big-endian, so on little-endian hosts it is reversed before
            // conversion; bytes 00 00 01 2C give a header length of 300.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(headerLenBytes);
            }

            var headerLen = BitConverter.ToUInt32(headerLenBytes, 0);
            var headerBytes = new byte[headerLen];
            await ReadExactlyAsync(stream, headerBytes, cancellationToken)
                  .ConfigureAwait(false);

            var json = Encoding.UTF8.GetString(headerBytes);
            var parsedHeader = JsonSerializer.Deserialize<JsonElement>(json);
            // GetProperty throws KeyNotFoundException when "sources" is absent, and EnumerateArray
            // throws if it is not an array.
            var sourcesJson = parsedHeader.GetProperty("sources");
            var sources = new List<Source>();
            foreach (var sourceJson in sourcesJson.EnumerateArray())
            {
                sources.Add(ParseSource(sourceJson));
            }
            return sources.ToArray();
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than asked; returns early with
        /// the count read so far when the stream ends, so callers compare the result against the
        /// buffer length.
        /// </summary>
        private static async Task<int> ReadExactlyAsync(
            Stream stream,
            byte[] buffer,
            CancellationToken cancellationToken)
        {
            var totalRead = 0;
            while (totalRead < buffer.Length)
            {
                var bytesRead = await stream
                    .ReadAsync(buffer, totalRead, buffer.Length - totalRead, cancellationToken)
                    .ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    // A zero-byte read means end of stream; without this check the loop would spin
                    // forever.
                    return totalRead;
                }
                totalRead += bytesRead;
            }
            return totalRead;
        }

        /// <summary>
        /// Copies in 4 KB chunks until the connector closes stderr; flushing after each chunk makes
        /// log text visible as it arrives instead of when buffers fill.
        /// </summary>
        private async Task ProcessDebugOutputAsync(Stream connectorStdErr, Stream debugOutput)
        {
            var buffer = new byte[4096];
            while (true)
            {
                var bytesRead = await connectorStdErr.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (bytesRead == 0)
                {
                    break;
                }
                await debugOutput.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                await debugOutput.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Pairs the redirected standard streams of one connector process with a task that
        /// completes with its exit code.
        /// </summary>
        private class ConnectorExecution
        {
            public StreamWriter StdInWriter { get; }
            public Stream StdOut { get; }
            public Stream StdErr { get; }
            public Task<int> Completion { get; }

            public ConnectorExecution(
                StreamWriter stdinWriter,
                Stream stdout,
                Stream stderr,
                Task<int> completion)
            {
                StdInWriter = stdinWriter;
                StdOut = stdout;
                StdErr = stderr;
                Completion = completion;
            }
        }

        /// <summary>
        /// The format string selects what the connector writes to stdout: "frames" for the binary
        /// frame protocol read by ReadFramesHeaderAsync, "mkv" for a stream returned as-is.
        /// </summary>
        private void SendAttachCommand(
            ConnectorExecution connectorExecution,
            string format,
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions)
        {
            var paramsMap = new Dictionary<string, object>
            {
                ["system"] = device.SystemId,
                ["serial"] = device.Serial,
                ["session"] = session,
                ["format"] = format,
                ["video_rx"] = videoOptions.ToSelfHostedVideoRxMap(),
                ["audio_rx"] = audioOptions.ToSelfHostedAudioRxMap()
            };

            // Every command carries the full server config, since each connector process starts
            // with no state of its own.
            var commandMap = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedAttach",
                ["config"] = _config,
                ["params"] = paramsMap,
            };
            SendCommand(connectorExecution.StdInWriter, commandMap);
        }

        private void SendEventsCommand(ConnectorExecution connectorExecution)
        {
            var commandMap = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedEvents",
                ["config"] = _config,
            };
            SendCommand(connectorExecution.StdInWriter, commandMap);
        }

        /// <summary>
        /// Identifies the device only by system ID and serial; the connector's exit code is the
        /// sole result.
        /// </summary>
        private void SendActivateCommand(ConnectorExecution connectorExecution, Device device)
        {
            var paramsMap = new Dictionary<string, object>
            {
                ["system"] = device.SystemId,
                ["serial"] = device.Serial,
            };
            var commandMap = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedActivate",
                ["config"] = _config,
                ["params"] = paramsMap,
            };
            SendCommand(connectorExecution.StdInWriter, commandMap);
        }

        /// <summary>
        /// Asynchronously starts streaming from the device, if not already streaming.
        /// </summary>
        /// <param name="device">The device from which streaming will be started.</param>
        /// <param name="debugOutput">
        /// Optional. A stream to which debug/logging output will be written.
        /// </param>
        /// <param name="cancellationToken">
        /// A token that can be used to cancel the operation.
        /// </param>
        public async Task ActivateStreamingAsync(
            Device device,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            // The token given here also drives the kill-after-grace-period logic registered when
            // the process is created.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            var debugOutputTask = GetDebugOutputTask(debugOutput, connectorExecution);
            SendActivateCommand(connectorExecution, device);
            try
            {
                // Waits for the connector to exit on its own; any nonzero code is reported as one
                // generic failure.
                var exitCode = await connectorExecution.Completion.ConfigureAwait(false);
                if (exitCode != 0)
                {
                    throw new LiveStreamingException(
                        $"Failed to activate streaming on system {device.SystemId}, serial {device.Serial}.");
                }
            }
            finally
            {
                // Ensures the process has exited and its stderr has been fully copied before the
                // method returns or its exception propagates.
                await connectorExecution.Completion.ConfigureAwait(false);
                if (debugOutputTask != null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                }
            }
        }

        /// <summary>
        /// Sends the probe command; its result is read back as an exit code plus, on failure, a
        /// JSON error document on stdout.
        /// </summary>
        private void SendProbeCommand(ConnectorExecution connectorExecution)
        {
            var commandMap = new Dictionary<string, object>
            {
                ["command"] = "SelfHostedProbe",
                ["config"] = _config,
            };
            SendCommand(connectorExecution.StdInWriter, commandMap);
        }

        /// <summary>
        /// Asynchronously probes the API server connection.
        /// </summary>
        /// <param name="options">
        /// Optional. Probe options.
        /// </param>
        /// <param name="debugOutput">
        /// Optional. A stream to which debug/logging output will be written.
        /// </param>
        /// <param name="cancellationToken">
        /// A token that can be used to cancel the operation.
        /// </param>
        public async Task<ProbeReport> ProbeConnectionAsync(
            ProbeOptions? options = null,
            Stream? debugOutput = null,
            CancellationToken cancellationToken = default)
        {
            // Like the other operations, probing starts a fresh connector; nothing is reused from
            // earlier calls.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            var debugOutputTask = GetDebugOutputTask(debugOutput, connectorExecution);
            SendProbeCommand(connectorExecution);

            // A read failure other than cancellation is kept rather than thrown so the exit code
            // can still be collected first; cancellation is allowed to propagate at once.
            Exception? readException = null;
            byte[] output;
            try
            {
                // All of stdout is buffered because the error document is only parsed after the
                // process exits.
                using var buffer = new MemoryStream();
                await connectorExecution.StdOut
                    .CopyToAsync(buffer, 81920, cancellationToken)
                    .ConfigureAwait(false);
                output = buffer.ToArray();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // An empty byte array marks that no usable output was captured.
                output = Array.Empty<byte>();
                readException = e;
            }

            // Awaited inside try/finally so the stderr copy is drained even if waiting for
            // completion faults.
            int exitCode;
            try
            {
                exitCode = await connectorExecution.Completion.ConfigureAwait(false);
            }
            finally
            {
                if (debugOutputTask != null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                }
            }

            // Success is decided only by exit code; any stdout content is ignored in this case.
            if (exitCode == 0)
            {
                return new ProbeReport();
            }

            // Typed errors are decoded only when stdout was read completely, since partial output
            // cannot be parsed reliably.
            if (readException is null)
            {
                var typedException = DecodeProbeError(output);
                if (typedException != null)
                {
                    throw typedException;
                }
            }
            // Reached when the read failed; the captured read exception becomes the inner
            // exception.
            throw new LiveStreamingException($"Probe connection failed with exit code {exitCode}.", readException);
        }

        /// <summary>
        /// Maps the connector's JSON error object, with fields "kind", "message" and "id", to a
        /// specific exception type; unparsable output yields a generic exception carrying the raw
        /// text.
        /// </summary>
        private static Exception? DecodeProbeError(byte[] data)
        {
            JsonElement json;
            try
            {
                json = JsonSerializer.Deserialize<JsonElement>(Encoding.UTF8.GetString(data));
            }
            catch (JsonException)
            {
                return new LiveStreamingException("Unable to deserialize error: " + Encoding.UTF8.GetString(data));
            }
            var kind = GetStringProperty(json, "kind");
            var message = GetStringProperty(json, "message");
            var id = GetStringProperty(json, "id");

            // Kind "tls" with id "untrusted" becomes UntrustedCertificateException carrying the
            // reported certificate strings; any other TLS id becomes TlsException, and an
            // unrecognized kind is named in the message.
            switch (kind)
            {
            case "authentication":
                return new AuthenticationException("Authentication rejected " + message);
            case "address":
                return new AddressException("Bad address: " + message);
            case "tls":
                if (id == "untrusted")
                {
                    var certificates = new List<string>();
                    // A missing or non-array "certificates" field yields an empty list instead of
                    // failing.
                    if (json.TryGetProperty("certificates", out var certificatesJson) &&
                        certificatesJson.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var certJson in certificatesJson.EnumerateArray())
                        {
                            certificates.Add(certJson.GetString()!);
                        }
                    }
                    return new UntrustedCertificateException("Untrusted certificate error: " + message, certificates);
                }
                return new TlsException("TLS error: " + message);
            case "other":
                return new LiveStreamingException("Unknown connect error: " + message);
            default:
                return new LiveStreamingException("Unknown error kind: " + kind);
            }
        }

        /// <summary>
        /// Creates and starts one connector process with all three standard streams redirected and
        /// returns its streams plus a task for its exit code.
        /// </summary>
        private ConnectorExecution CreateConnectorExecution(CancellationToken cancellationToken)
        {
            // With connectorCommand ["conn", "-v", "x"], FileName is "conn" and Arguments is
            // "\"-v\" \"x\"", each remaining element wrapped in double quotes and joined by
            // spaces.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = _connectorCommand != null
                        ? _connectorCommand[0]
                        : ConnectorLocation.DefaultPath.Value,
                    Arguments = _connectorCommand == null
                        ? ""
                        : string.Join(
                            " ",
                            _connectorCommand.Skip(1).Select(arg => "\"" + arg + "\"")),
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            // Completed from the Exited handler; EnableRaisingEvents above is required for that
            // event to fire.
            var completionSource = new TaskCompletionSource<int>();

            // The plugin search path always points at the default connector's directory, even when
            // a custom command is used, and falls back to "." when the path has no directory part.
            var connectorDirectory = Path.GetDirectoryName(ConnectorLocation.DefaultPath.Value);
            connectorDirectory = string.IsNullOrEmpty(connectorDirectory) ? "." : connectorDirectory;
            process.StartInfo.EnvironmentVariables["GST_PLUGIN_PATH"] = connectorDirectory;

            // When _httpHeaders is null the comparison against a null count is false, so no
            // variables are set; two headers become BWL_HTTP_HEADER_1 and BWL_HTTP_HEADER_2, each
            // holding "Name: Value".
            for (var i = 0; i < _httpHeaders?.Count; i++)
            {
                var header = _httpHeaders.ElementAt(i);
                var envName = string.Format("BWL_HTTP_HEADER_{0}", i + 1);
                process.StartInfo.EnvironmentVariables[envName] = header.Key + ": " + header.Value;
            }

            // The exit code is captured here so that awaiting Completion yields it without polling
            // the process.
            // The process is released once its exit code is passed on; its redirected streams
            // stay open for the readers that hold them.
            process.Exited += (sender, e) => 
            {
                completionSource.SetResult(process.ExitCode);
                process.Dispose();
            };
            // Not awaited: it runs in the background, only acts if the token is cancelled, and ends
            // when the connector exits.
            TerminateProcessOnCancellationAsync(process, completionSource.Task, cancellationToken);
            // Start throws if the executable cannot be launched, before any streams are returned.
            process.Start();
            return new ConnectorExecution(
                process.StandardInput,
                process.StandardOutput.BaseStream,
                process.StandardError.BaseStream,
                completionSource.Task);
        }

        /// <summary>
        /// Each connector receives exactly one command as a single JSON line.
        /// </summary>
        private void SendCommand(
            StreamWriter standardInput,
            Dictionary<string, object> command)
        {
            var commandJson = JsonSerializer.Serialize(command);
            standardInput.WriteLine(commandJson);
            standardInput.Flush();
            // Closing stdin signals end of input, so the connector knows no further commands will
            // follow; the writer cannot be reused afterwards.
            standardInput.Close();
        }

        /// <summary>
        /// Turns token cancellation into an awaitable task, then gives the connector one second to
        /// exit before killing it. A connector that exits first ends the wait.
        /// </summary>
        private async Task TerminateProcessOnCancellationAsync(Process process, Task<int> completion, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // Disposing the registration after the wait detaches the callback; the wait ends at
            // cancellation or at the connector's exit, whichever comes first.
            using (cancellationToken.Register(() => tcs.TrySetResult(true)))
            {
                if (await Task.WhenAny(tcs.Task, completion).ConfigureAwait(false) == completion)
                {
                    return;
                }
                // Give connector a grace period to terminate
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                // An exited connector has been released, so it is not asked again.
                if (!completion.IsCompleted)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Requires the first stdout line to be a connection status that reports success; end of
        /// stream, any other event kind or a failed connection each throw.
        /// </summary>
        private static async Task WaitForEventsConnectionAsync(
            StreamReader reader,
            CancellationToken cancellationToken)
        {
            var line = await ReadLineAsync(reader, cancellationToken).ConfigureAwait(false);
            if (line == null)
            {
                throw new LiveStreamingException("Expected event connection status but connection closed.");
            }
            if (ParseEvent(line) is not EventsConnectionEvent e)
            {
                throw new LiveStreamingException("Expected event connection status.");
            }
            if (!e.Connected)
            {
                throw new LiveStreamingException("Connection error: " + e.Error);
            }
        }

        /// <summary>
        /// Parses one newline-delimited JSON event of the form {"kind": ..., "data": {...}};
        /// returns null for unrecognized kinds that still carry valid device and time fields.
        /// </summary>
        private static object? ParseEvent(string line)
        {
            JsonElement json;
            try
            {
                json = JsonSerializer.Deserialize<JsonElement>(line);
            }
            catch (JsonException e)
            {
                throw new LiveStreamingException("Received data does not contain valid JSON: " + line, e);
            }
            var kind = GetStringProperty(json, "kind");
            // GetStringProperty returns "" for a missing or null "kind", so this one check covers
            // both.
            if (kind == "")
            {
                throw new LiveStreamingException("Received data does not contain 'kind' string property");
            }
            if (!json.TryGetProperty("data", out var data))
            {
                throw new LiveStreamingException("Received data does not contain 'data' property");
            }
            // Connection status events carry no device or timestamp, so they are handled before
            // those fields are required.
            if (kind == "EventsConnection")
            {
                return new EventsConnectionEvent(
                    GetBooleanProperty(data, "connected"),
                    GetStringProperty(data, "error"));
            }
            // Every other kind, including unknown ones, must have a parsable "last_updated" or an
            // exception is thrown.
            var device = ParseDevice(data);
            var lastUpdated = TryGetDateTimeProperty(data, "last_updated");
            if (!lastUpdated.HasValue)
            {
                throw new LiveStreamingException("Bad date time in 'last_updated' field");
            }
            switch (kind)
            {
            case "Stream":
                return new StreamActiveEvent(device, lastUpdated.Value,
                    GetStringProperty(data, "session_id"), GetStringProperty(data, "trigger_type"));
            case "StreamAvailable":
                return new StreamAvailableEvent(device, lastUpdated.Value);
            case "StreamUnavailable":
                return new StreamUnavailableEvent(device, lastUpdated.Value);
            case "Position":
                return new PositionEvent(device, lastUpdated.Value,
                    GetDoubleProperty(data, "lat"),
                    GetDoubleProperty(data, "lon"),
                    GetDoubleProperty(data, "eph"));
            default:
                // A null result is rejected by the events loop because it is not a LiveEvent.
                return null;
            }
        }

        /// <summary>
        /// Missing device fields become empty strings rather than errors.
        /// </summary>
        private static Device ParseDevice(JsonElement data)
        {
            return new BodyWornCamera(
                GetStringProperty(data, "system_id"),
                GetStringProperty(data, "serial"),
                GetStringProperty(data, "wearer_id"),
                GetStringProperty(data, "wearer_name"));
        }

        /// <summary>
        /// Missing properties and JSON null both give ""; a present value that is not a string
        /// makes GetString throw InvalidOperationException.
        /// </summary>
        private static string GetStringProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var propertyElement))
            {
                return "";
            }
            return propertyElement.GetString() ?? "";
        }

        /// <summary>
        /// The numeric getters default to 0 when absent but throw when the value exists with the
        /// wrong JSON type.
        /// </summary>
        private static double GetDoubleProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var propertyElement))
            {
                return 0;
            }
            return propertyElement.GetDouble();
        }

        private static bool GetBooleanProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var propertyElement))
            {
                return false;
            }
            return propertyElement.GetBoolean();
        }

        private static int GetInt32Property(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var propertyElement))
            {
                return 0;
            }
            return propertyElement.GetInt32();
        }

        /// <summary>
        /// Parses with the invariant culture and converts the offset to UTC; an absent or
        /// unparsable value returns null so callers decide how to fail.
        /// </summary>
        private static DateTime? TryGetDateTimeProperty(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var propertyElement))
            {
                return null;
            }
            if (!DateTimeOffset.TryParse(
                    propertyElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var dateTimeOffset))
            {
                return null;
            }
            return dateTimeOffset.UtcDateTime;
        }

        /// <summary>
        /// Makes a line read cancellable: the read races an infinite delay tied to the token, and
        /// if the delay wins the token's cancellation is thrown while the pending read is left
        /// running.
        /// </summary>
        private static async Task<string?> ReadLineAsync(
            StreamReader reader, 
            CancellationToken cancellationToken)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            // Checked first so an already-cancelled token throws before any read starts.
            cancellationToken.ThrowIfCancellationRequested();
            var readTask = reader.ReadLineAsync();
            // Task.Delay with -1 waits indefinitely and finishes only by cancellation, so it can
            // win only when the token fires. It waits on a linked source that is cancelled once the
            // race is decided, so no delay or registration outlives the line.
            using var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var completedTask = await Task.WhenAny(readTask, Task.Delay(-1, delayCancellation.Token)).ConfigureAwait(false);
            delayCancellation.Cancel();
            if (completedTask != readTask)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            return await readTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Public result of GetFramesAsync: the sources from the first connector's header and the
        /// reconnecting frame sequence.
        /// </summary>
        internal class FrameProvider : IFrames
        {
            private readonly IReadOnlyList<Source> _sources;
            private readonly IAsyncEnumerable<Frame> _frames;

            public FrameProvider(
                IReadOnlyList<Source> sources,
                IAsyncEnumerable<Frame> frames)
            {
                _sources = sources;
                _frames = frames;
            }

            public IReadOnlyList<Source> Sources => _sources;

            public IAsyncEnumerable<Frame> Frames => _frames;
        }

        /// <summary>
        /// Wraps one connector run in frames format: its parsed sources, its stdout positioned
        /// after the header, and the tasks to await when the run ends.
        /// </summary>
        private class InternalFrameProvider
        {
            private readonly Source[] _sources;
            private readonly Stream _stream;
            private readonly Task<int> _completion;
            private readonly CancellationToken _cancellationToken;
            private readonly Task? _debugOutputTask;

            public InternalFrameProvider(
                Source[] sources,
                Stream stream,
                Task<int> completion,
                Task? debugOutputTask,
                CancellationToken cancellationToken)
            {
                _sources = sources;
                _stream = stream;
                _completion = completion;
                _debugOutputTask = debugOutputTask;
                _cancellationToken = cancellationToken;
            }

            public IReadOnlyList<Source> Sources => _sources;

            /// <summary>
            /// Each access creates a new iterator over the same stream, so two enumerations would
            /// split frames between them.
            /// </summary>
            public IAsyncEnumerable<Frame> Frames => GetFramesAsync();

            public Task<int> Completion => _completion;

            public Task? DebugOutputTask => _debugOutputTask;

            /// <summary>
            /// Each record is a 13-byte header (1 byte media key, 8-byte big-endian timestamp,
            /// 4-byte big-endian payload length) followed by the payload.
            /// </summary>
            private async IAsyncEnumerable<Frame> GetFramesAsync()
            {
                // Closed when the enumeration ends, also when the consumer stops early, so a
                // connector still writing frames fails its write and exits instead of blocking on a
                // full pipe while the run's end is awaited.
                using var stream = _stream;
                // The header buffer is reused across records since each header is fully decoded
                // before the next read.
                var header = new byte[13];
                while (!_cancellationToken.IsCancellationRequested)
                {
                    var bytesRead = await ReadExactlyAsync(
                            _stream,
                            header,
                            _cancellationToken)
                        .ConfigureAwait(false);
                    // A zero count means the connector closed stdout before starting another
                    // record, which ends the sequence cleanly; a header cut short ends it too,
                    // since its missing bytes would be decoded as zeros.
                    if (bytesRead < header.Length)
                    {
                        break;
                    }
                    // The first byte is cast straight to MediaKey, so its numeric values must
                    // match the enum's.
                    var mediaKey = (MediaKey)header[0];
                    var timestampBytes = new byte[8];
                    Array.Copy(header, 1, timestampBytes, 0, 8);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(timestampBytes);
                    }
                    // The timestamp is divided by 1000 with integer division; a raw value of
                    // 5,000,999 becomes 5,000.
                    var timestamp = BitConverter.ToUInt64(timestampBytes, 0) / 1000;
                    var lengthBytes = new byte[4];
                    Array.Copy(header, 9, lengthBytes, 0, 4);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(lengthBytes);
                    }
                    // Bytes 9 to 12 give the payload length; bytes 00 00 10 00 mean 4096 bytes
                    // follow.
                    var length = BitConverter.ToUInt32(lengthBytes, 0);
                    var data = new byte[length];

                    // The payload read relies on ReadExactlyAsync looping until the whole length
                    // has arrived or the stream ends; a payload cut short by the end of the stream
                    // is not yielded as a frame.
                    if (await ReadExactlyAsync(_stream, data, _cancellationToken)
                                    .ConfigureAwait(false) < data.Length)
                    {
                        break;
                    }
                    yield return new Frame(mediaKey, timestamp, data);
                }
            }
        }

        /// <summary>
        /// Asynchronously gets an object that can be asynchronously enumerated to retrieve live streaming events.
        /// Network connection failures are automatically retried.
        /// </summary>
        /// <param name="eventsOptions">
        /// Options related to the returned events stream.
        /// </param>
        public async IAsyncEnumerable<LiveEvent> GetEventsWithOptionsAsync(
            EventsOptions eventsOptions,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // As an async iterator, this check and the connector start only run once enumeration
            // begins.
            if (eventsOptions == null)
            {
                throw new ArgumentNullException(nameof(eventsOptions));
            }
            // The connector is created before the try so the finally can always await its
            // completion.
            var connectorExecution = CreateConnectorExecution(cancellationToken);
            Task? debugOutputTask = null;
            int exitCode;
            try
            {
                // Started inside the try so that a failure while sending the command still reaches
                // the finally.
                debugOutputTask = GetDebugOutputTask(eventsOptions.DebugOutput, connectorExecution);
                SendEventsCommand(connectorExecution);
                using (var reader = new StreamReader(connectorExecution.StdOut))
                {
                    // First line is connection event
                    await WaitForEventsConnectionAsync(reader, cancellationToken).ConfigureAwait(false);
                    // Called once after the initial connection is confirmed, before any event is
                    // yielded.
                    eventsOptions.OnEventsConnected?.Invoke();
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var eventLine = await ReadLineAsync(reader, cancellationToken).ConfigureAwait(false);
                        // End of stream
                        if (eventLine == null)
                        {
                            break;
                        }

                        var parsedLine = ParseEvent(eventLine);
                        // Later status lines are not yielded: success invokes OnEventsConnected
                        // again, failure invokes OnEventsReconnecting, and reading continues
                        // either way.
                        if (parsedLine is EventsConnectionEvent connectionEvent)
                        {
                            if (connectionEvent.Connected)
                            {
                                eventsOptions.OnEventsConnected?.Invoke();
                                continue;
                            }
                            eventsOptions.OnEventsReconnecting?.Invoke();
                            continue;
                        }
                        // Null results for unknown kinds and non-event objects end the enumeration
                        // with an exception.
                        if (parsedLine is not LiveEvent liveEvent)
                        {
                            throw new LiveStreamingException("Received data is not a valid LiveEvent: " + eventLine);
                        }
                        yield return liveEvent;
                    }
                }
            }
            finally
            {
                // Runs when enumeration completes, throws or is disposed early; it waits until the
                // connector exits, which after cancellation includes the one-second grace period
                // and possible kill.
                exitCode = await connectorExecution.Completion.ConfigureAwait(false);
                if (debugOutputTask != null)
                {
                    try
                    {
                        await debugOutputTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                }
            }
            // Checked only after the finally, so it applies when the stream ends normally; a
            // nonzero exit code turns an ended stream into an error.
            if (exitCode != 0)
            {
                throw new LiveStreamingException("Failed to get live streaming events.");
            }
        }

        /// <summary>
        /// Yields frames from the current connector run and, after each run exits, decides by exit
        /// code whether to start a new run with the same parameters.
        /// </summary>
        private async IAsyncEnumerable<Frame> GetFramesWithReconnectionAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput,
            InternalFrameProvider internalFrameProvider,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            bool keepGoing = true;
            while (keepGoing)
            {
                // Stays -1, which falls to the default case, only if the finally does not assign
                // it.
                var exitCode = -1;
                try
                {
                    // WithCancellation passes the caller's token to the inner iterator; the inner
                    // reads also use the token captured when the provider was created.
                    await foreach (var frame in internalFrameProvider.Frames.WithCancellation(cancellationToken).ConfigureAwait(false))
                    {
                        yield return frame;
                    }
                }
                finally
                {
                    // The exit code is awaited even when the consumer stops early, so disposing
                    // this enumerator waits for the current connector to exit.
                    exitCode = await internalFrameProvider.Completion.ConfigureAwait(false);
                    if (internalFrameProvider.DebugOutputTask != null)
                    {
                        try
                        {
                            await internalFrameProvider.DebugOutputTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                    }
                }
                // Exit code 0 and any unlisted code stop the sequence quietly, 1 starts a new
                // connector run, and 2 throws.
                switch (exitCode)
                {
                case 0:
                    keepGoing = false;
                    break;
                case 1:
                    // Restart frames
                    keepGoing = true;
                    break;
                case 2:
                    throw new LiveStreamingException(
                        $"Failed to provide frames from system {device.SystemId}, serial {device.Serial}, session {session}, {videoOptions}, {audioOptions}.");
                default:
                    keepGoing = false;
                    break;
                }
                // A reconnection opens a new connector and re-reads the header; its new sources
                // are not exposed, since the FrameProvider keeps the first list.
                if (keepGoing)
                {
                    internalFrameProvider = await GetInternalFrameProviderAsync(
                        device,
                        session,
                        videoOptions,
                        audioOptions,
                        debugOutput,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Gets an object that can be asynchronously enumerated to retrieve an MKV stream.
        /// </summary>
        /// <param name="device">The device for which to stream MKV.</param>
        /// <param name="session">The live streaming session.</param>
        /// <param name="videoOptions">Options for video frame receiving.</param>
        /// <param name="audioOptions">Options for audio frame receiving.</param>
        /// <param name="debugOutput">
        /// Optional. A stream to which debug/logging output will be written.
        /// </param>
        public async IAsyncEnumerable<Stream> GetMkvStreamAsync(
            Device device,
            string session,
            VideoOptions videoOptions,
            AudioOptions audioOptions,
            Stream? debugOutput = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // These checks run on first MoveNextAsync, not at call time, because this is an async
            // iterator.
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            if (videoOptions == null)
            {
                throw new ArgumentNullException(nameof(videoOptions));
            }
            if (audioOptions == null)
            {
                throw new ArgumentNullException(nameof(audioOptions));
            }
            // Each loop pass starts one connector and yields its stdout, which the caller reads as
            // one MKV stream before moving on.
            var keepGoing = true;
            while (keepGoing)
            {
                ConnectorExecution? connectorExecution = null;
                Task? debugOutputTask = null;
                // Stays -1 if the connector could not be created, which leads to the default case
                // and ends the sequence.
                int exitCode = -1;
                try
                {
                    connectorExecution = CreateConnectorExecution(cancellationToken);
                    debugOutputTask = GetDebugOutputTask(debugOutput, connectorExecution);

                    SendAttachCommand(connectorExecution, "mkv", device, session, videoOptions, audioOptions);
                    // The consumer must read this stream to its end before requesting the next
                    // item, since the finally then waits for the connector to exit.
                    yield return connectorExecution.StdOut;
                }
                finally
                {
                    // Null when CreateConnectorExecution threw, in which case there is no process
                    // to wait on.
                    if (connectorExecution != null)
                    {
                        exitCode = await connectorExecution.Completion.ConfigureAwait(false);
                    }
                    if (debugOutputTask != null)
                    {
                        try
                        {
                            await debugOutputTask.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                    }
                }
                // Same policy as the frame path: 1 yields a new stream from a fresh connector, 2
                // throws, and 0 or any other code ends the sequence.
                switch (exitCode)
                {
                case 0:
                    keepGoing = false;
                    break;
                case 1:
                    // Restart MKV
                    keepGoing = true;
                    break;
                case 2:
                    throw new LiveStreamingException(
                        $"Failed to stream MKV from system {device.SystemId}, serial {device.Serial}, session {session}, {videoOptions}, {audioOptions}.");
                default:
                    keepGoing = false;
                    break;
                }
            }
        }
    }
}
