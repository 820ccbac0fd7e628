/*
 * Launches a native RTSP relay executable as a child process, building its command line from the
 * API address, credentials and TLS choices. GST_PLUGIN_PATH is pointed at a gst folder found
 * beside the assembly that defines TlsOptions. Start checks its inputs, may write PEM text to a
 * temp file, and hands the configured Process to the private constructor, which attaches exit and
 * output handlers before starting it. A cleanup action that deletes the temp file runs once,
 * either when the process exits or in Dispose, with _lock guarding the shared fields. Dispose
 * clears the exit callback and detaches its handler first, so a deliberate kill is not reported as
 * unexpected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telvonex.BodyWornLive.Rtsp
{
    /// <summary>
    /// Runs the native RTSP server in a separate process.
    /// </summary>
    public class RtspServer : IDisposable
    {
        /// <summary>
        /// Handlers are attached before Start so that no exit or output event is missed. If Start
        /// throws, the catch in the static Start deletes any temp certificate and rethrows.
        /// </summary>
        private RtspServer(
            Process process,
            Action onUnexpectedExit,
            Action<string> onDebugOutput,
            Action cleanup
        )
        {
            this._onUnexpectedExit = onUnexpectedExit;
            this._onDebugOutput = onDebugOutput;
            this._cleanup = cleanup;
            this._process = process;

            this._process.Exited += OnProcessExited;
            this._process.OutputDataReceived += OnDebugOutput;
            this._process.ErrorDataReceived += OnDebugOutput;

            this._process.Start();
            // Both streams are redirected, so read them asynchronously to avoid blocking.
            this._process.BeginErrorReadLine();
            this._process.BeginOutputReadLine();
        }

        /// <summary>
        /// Starts an RTSP server that relays one live video stream.
        /// </summary>
        /// <remarks>
        /// <para>
        /// An unexpected exit of the server process calls <paramref name="onUnexpectedExit"/> from a
        /// background thread; the video stream is unavailable at that point.
        /// </para>
        /// </remarks>
        public static RtspServer Start(
            string apiServerAddress,
            TlsOptions tlsOptions,
            Authentication authentication,
            Action onUnexpectedExit,
            Action<string> onDebugOutput = null,
            bool verbose = false
        )
        {
            if (apiServerAddress == null)
            {
                throw new ArgumentNullException("apiServerAddress");
            }
            if (tlsOptions == null)
            {
                throw new ArgumentNullException("tlsOptions");
            }
            if (authentication == null)
            {
                throw new ArgumentNullException("authentication");
            }

            // The server binary is looked up beside this assembly, and the connector and gst
            // folder beside the assembly defining TlsOptions. Each lookup throws if zero or
            // several entries match.
            string executablePath = AssemblyRuntimes.GetFilePath(
                Assembly.GetExecutingAssembly(),
                "bws-live-rtsp-server*"
            );
            string connectorPath = AssemblyRuntimes.GetFilePath(
                typeof(TlsOptions).Assembly,
                "bws-live-connector*"
            );
            string gstPluginPath = AssemblyRuntimes.GetDirectoryPath(typeof(TlsOptions).Assembly, "gst");
            Credentials credentials = authentication.Credentials;
            var arguments = new List<string>
            {
                "--address", apiServerAddress,
                "--connector-path", connectorPath,
                "--username", credentials.Username,
                "--password", credentials.Password,
            };
            if (verbose)
            {
                arguments.Add("--verbose");
            }
            // This may create a temp PEM file, whose path comes back through tlsCertificatePath so
            // it can be deleted later.
            arguments.AddRange(ToRtspFlags(tlsOptions, out string tlsCertificatePath));

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = string.Join(
                        " ",
                        arguments.Select(argument => QuoteArgument(argument))
                    ),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true,
            };
            // The variable is set on StartInfo, so only the child process sees it. This works
            // because UseShellExecute is false.
            process.StartInfo.EnvironmentVariables["GST_PLUGIN_PATH"] = gstPluginPath;

            // This stays null when no temp file was written, so the later cleanup?.Invoke calls do
            // nothing.
            Action cleanup = null;
            if (tlsCertificatePath != null)
            {
                cleanup = () =>
                {
                    try
                    {
                        // Delete errors are swallowed so that cleanup never throws from the exit
                        // handler or from Dispose.
                        File.Delete(tlsCertificatePath);
                    }
                    catch { }
                };
            }

            try
            {
                return new RtspServer(
                    process,
                    onUnexpectedExit,
                    onDebugOutput,
                    cleanup
                );
            }
            catch
            {
                // No instance exists yet to dispose, so the temp file has to be removed here.
                cleanup?.Invoke();
                throw;
            }
        }

        /// <summary>
        /// Wraps an argument in double quotes for Windows-style command-line parsing. Backslashes
        /// stay literal unless a quote follows them. Then they are doubled, and one more backslash
        /// escapes the quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". A
        /// null argument yields "".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Pending backslashes are doubled plus one only before a quote; otherwise they are
                // written as counted.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote.
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Picks TLS flags in priority order. A pin takes precedence over CA certificates, and with
        /// neither, verification is turned off. The PEM text goes to a uniquely named temp file,
        /// and its path is returned for later deletion.
        /// </summary>
        private static List<string> ToRtspFlags(
            TlsOptions tlsOptions,
            out string tlsCertificatePath
        )
        {
            tlsCertificatePath = null;
            if (tlsOptions.CertificatePin != null)
            {
                tlsCertificatePath = Path.Combine(
                    Path.GetTempPath(),
                    $"bws-live-rtsp-pin-{Guid.NewGuid():N}.pem"
                );
                File.WriteAllText(tlsCertificatePath, tlsOptions.CertificatePin);
                return new List<string>
                {
                    "--tls-verify", tlsCertificatePath,
                    "--insecure-tls-pin",
                };
            }
            if (tlsOptions.CaCertificatesPem == null)
            {
                return new List<string> { "--insecure-tls-no-verify" };
            }

            tlsCertificatePath = Path.Combine(
                Path.GetTempPath(),
                $"bws-live-rtsp-ca-{Guid.NewGuid():N}.pem"
            );
            File.WriteAllText(tlsCertificatePath, tlsOptions.CaCertificatesPem);
            var arguments = new List<string>
            {
                "--tls-verify", tlsCertificatePath,
            };
            // Name checking can be dropped only on the CA path; the pin path never adds this flag.
            if (!tlsOptions.VerifyServerName)
            {
                arguments.Add("--insecure-tls-ignore-name");
            }
            return arguments;
        }

        /// <summary>
        /// Runs on a background thread. _cleanup is taken and cleared under the lock, so the file
        /// is deleted at most once even if Dispose races with the exit. Callbacks are invoked
        /// outside the lock.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            Action cleanup;
            Action onUnexpectedExit;
            lock (_lock)
            {
                cleanup = _cleanup;
                _cleanup = null;
                onUnexpectedExit = _onUnexpectedExit;
            }
            cleanup?.Invoke();
            onUnexpectedExit?.Invoke();
        }

        /// <summary>
        /// Forwards each non-empty stdout or stderr line. Null Data, which marks the end of a
        /// stream, is skipped.
        /// </summary>
        private void OnDebugOutput(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                _onDebugOutput?.Invoke(e.Data);
            }
        }

        /// <summary>
        /// Stops the native RTSP server. It is safe to call more than once.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Stopping the native service is an intentional shutdown, not a failure.
                _onUnexpectedExit = null;

                // A null _process means Dispose already ran, so repeat calls do nothing.
                if (_process != null)
                {
                    // The handler is detached before Kill so that this deliberate stop doesn't
                    // trigger OnProcessExited.
                    _process.Exited -= OnProcessExited;
                    try
                    {
                        _process.Kill();
                    }
                    finally
                    {
                        // This is in finally so the temp file is removed and the Process is
                        // released even if Kill throws. The exception still propagates.
                        _cleanup?.Invoke();
                        _cleanup = null;
                        _process.Dispose();
                        _process = null;
                    }
                }
            }
        }

        /// <summary>
        /// Null once Dispose has run.
        /// </summary>
        private Process _process;
        private Action _onUnexpectedExit;
        private Action<string> _onDebugOutput;
        /// <summary>
        /// Deletes the temp certificate. It is nulled after use so it runs at most once.
        /// </summary>
        private Action _cleanup;
        /// <summary>
        /// Guards _cleanup, _onUnexpectedExit and _process between the exit thread and Dispose.
        /// </summary>
        private readonly object _lock = new object();
    }
}
