// Stand-in for the maker's native RTSP relay (bws-live-rtsp-server), which Telvonex.BodyWornLive.Rtsp's RtspServer
// starts: it takes the same arguments, prints what it was given (never the password, only a
// fingerprint of it: the first bytes of its SHA-256) and stays up until it is stopped. An argument it doesn't know ends it with exit code 2. It relays no video.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RtspServerStandIn
{
    public static class Program
    {
        private static readonly HashSet<string> ValueOptions = new HashSet<string> { "--address", "--connector-path", "--username", "--password", "--tls-verify" };
        private static readonly HashSet<string> Flags = new HashSet<string> { "--verbose", "--insecure-tls-pin", "--insecure-tls-no-verify", "--insecure-tls-ignore-name" };

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (Flags.Contains(args[i]))
                {
                    options[args[i]] = null;
                }
                else if (ValueOptions.Contains(args[i]) && i + 1 < args.Length)
                {
                    options[args[i]] = args[++i];
                }
                else
                {
                    Console.Error.WriteLine($"bws-live-rtsp-server: unknown argument '{args[i]}'");
                    return 2;
                }
            }

            foreach (var option in options)
            {
                var value = option.Key == "--password" ? "(given, sha256 " + Fingerprint(option.Value) + ")" : option.Value;
                Console.WriteLine(value == null ? option.Key : $"{option.Key} {value}");
            }

            Console.WriteLine($"GST_PLUGIN_PATH {Environment.GetEnvironmentVariable("GST_PLUGIN_PATH")}");
            Console.WriteLine("RTSP relay stand-in running until stopped");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Fingerprint(string password)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Take(4).Select(b => b.ToString("x2")));
            }
        }
    }
}
