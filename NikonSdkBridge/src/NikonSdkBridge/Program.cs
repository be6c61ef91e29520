/*
 * Runs a line-based JSON request/response loop over standard input and output that drives a single
 * NikonSession. Each non-blank line is deserialized into a BridgeRequest and dispatched by command
 * name to a session method. It is answered with one JSON line that carries the request id plus
 * either the result, or the exception message and type name. The loop ends at end of input or
 * after a successful shutdown reply, and the finally block disposes the session when it ends.
 */
using System;
using System.Web.Script.Serialization;
using System.Text;
using System.Runtime.InteropServices;
using System.Dynamic;
using System.Globalization;
using Nikon;

namespace NikonSdkBridge
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Manejador global para capturar crashes no manejados
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // The inner try/catch keeps a failure writing to stderr from throwing again inside
                // the handler.
                try
                {
                    Console.Error.WriteLine("[NikonSdkBridge] UNHANDLED EXCEPTION: " + e.ExceptionObject?.ToString());
                    Console.Error.Flush();
                }
                catch { }
            };

            // UTF-8 in both directions keeps non-ASCII paths, model names and messages intact over
            // the pipes.
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;

            // Raises the serializer's default length limit so large responses are not rejected
            // when serialized.
            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 32
            };

            var session = new NikonSession();

            try
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    BridgeRequest request = null;
                    // Declared outside the try so the error reply can echo the id; it stays null
                    // when the line fails to deserialize.
                    string responseId = null;

                    try
                    {
                        request = serializer.Deserialize<BridgeRequest>(line);
                        responseId = request == null ? null : request.id;
                        // HandleRequest throws on a null request, so the shutdown check below is
                        // only reached with a non-null request.
                        object result = HandleRequest(session, request);
                        WriteResponse(serializer, new BridgeResponse
                        {
                            id = responseId,
                            ok = true,
                            result = result
                        });

                        // The break comes after the reply is written, so the client receives the
                        // shutdown result before the process exits; if Shutdown throws, the loop
                        // continues.
                        if (string.Equals(request.command, "shutdown", StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error reply carries the exception message and type name, e.g.
                        // "InvalidOperationException" for an unknown command or a missing
                        // argument.
                        WriteResponse(serializer, new BridgeResponse
                        {
                            id = responseId,
                            ok = false,
                            error = ex.Message,
                            code = ex.GetType().Name
                        });
                    }
                }
            }
            finally
            {
                session.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// Command names are matched case-sensitively here, so "Shutdown" throws "Unknown command"
        /// before the case-insensitive check in Main is reached, and the loop keeps running.
        /// </summary>
        private static object HandleRequest(NikonSession session, BridgeRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.command))
            {
                throw new InvalidOperationException("Request invalid.");
            }

            switch (request.command)
            {
                case "probe":
                    return session.Probe(
                        GetRequiredArg(request, "md3Path"),
                        GetOptionalArg(request, "runtimeDir"),
                        GetOptionalArg(request, "expectedModel"));
                case "open":
                    return session.Open(
                        GetRequiredArg(request, "md3Path"),
                        GetOptionalArg(request, "runtimeDir"),
                        GetOptionalArg(request, "expectedModel"));
                case "start_live_view":
                    return session.StartLiveView();
                case "stop_live_view":
                    return session.StopLiveView();
                case "get_controls":
                    return session.GetControls();
                case "set_control":
                    return session.SetControl(
                        GetRequiredArg(request, "key"),
                        GetRequiredArg(request, "value"));
                case "run_command":
                    return session.RunCommand(GetRequiredArg(request, "commandKey"));
                case "get_live_view_frame":
                    return session.GetLiveViewFrame();
                case "capture":
                    return session.Capture(GetRequiredArg(request, "outputDir"));
                case "shutdown":
                    return session.Shutdown();
                default:
                    throw new InvalidOperationException(
                        "Unknown command: " + request.command);
            }
        }

        /// <summary>
        /// A missing key and a null value raise the same error; other values are converted with the
        /// invariant culture, so a number 1.5 becomes "1.5".
        /// </summary>
        private static string GetRequiredArg(BridgeRequest request, string key)
        {
            if (request.args == null || !request.args.ContainsKey(key))
            {
                throw new InvalidOperationException("Missing argument: " + key);
            }

            object value = request.args[key];
            if (value == null)
            {
                throw new InvalidOperationException("Missing argument: " + key);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An absent or null argument returns the empty string, so callers cannot tell it apart
        /// from an explicit empty value.
        /// </summary>
        private static string GetOptionalArg(BridgeRequest request, string key)
        {
            if (request.args == null || !request.args.ContainsKey(key) || request.args[key] == null)
            {
                return string.Empty;
            }

            return Convert.ToString(request.args[key], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flushing after each line lets a client reading the pipe see each response as soon as it
        /// is written.
        /// </summary>
        private static void WriteResponse(JavaScriptSerializer serializer, BridgeResponse response)
        {
            Console.WriteLine(serializer.Serialize(response));
            Console.Out.Flush();
        }
    }
}
