/*
 * Runs the bridge's request loop. It reads JSON lines from stdin, passes each request to a single
 * CanonSession, and writes the reply before it reads the next line, so requests are served one at
 * a time in arrival order. Main owns the session for the whole run and disposes it in finally,
 * whether the loop ends at end of input, on a shutdown command or on an exception raised outside
 * the per-request handler. HandleRequest maps the command string to a session method, and GetArg
 * and GetRequiredArg take string arguments from the deserialized dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace CanonEdsdkBridge
{
    /// <summary>
    /// Each non-blank stdin line is one JSON request {"id","command","args"} and gets exactly one JSON
    /// reply line {"id","ok","result","error","code"} on stdout; a failure is ok=false with the
    /// exception's type name as code, and the next line is still served.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Console.InputEncoding = Encoding.UTF8;
            // UTF8Encoding(false) writes no byte order mark, so the first reply line starts with
            // '{'.
            Console.OutputEncoding = new UTF8Encoding(false);
            // Lifting the length limit keeps long requests and replies from being refused by the
            // serializer.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var session = new CanonSession();

            try
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // All five fields appear in every reply, null where unset; id stays null when
                    // the line cannot be parsed.
                    var reply = new Dictionary<string, object> { { "id", null }, { "ok", false }, { "result", null }, { "error", null }, { "code", null } };
                    string command = null;
                    try
                    {
                        // Malformed JSON throws here and becomes an ok=false reply whose code is
                        // the serializer's exception type name.
                        var request = serializer.Deserialize<Dictionary<string, object>>(line);
                        reply["id"] = GetArg(request, "id");
                        command = GetArg(request, "command");
                        reply["result"] = HandleRequest(session, command, GetArgs(request));
                        reply["ok"] = true;
                    }
                    catch (Exception ex)
                    {
                        // Cleared so that a failing shutdown request does not end the loop.
                        command = null;
                        reply["error"] = ex.Message;
                        reply["code"] = ex.GetType().Name;
                    }

                    Console.WriteLine(serializer.Serialize(reply));
                    // Flushing each line lets a reader on the pipe see each reply as soon as it is
                    // written.
                    Console.Out.Flush();

                    // Checked only after the reply is written, so shutdown is acknowledged first.
                    if (command == "shutdown")
                    {
                        break;
                    }
                }
            }
            finally
            {
                session.Dispose();
            }

            return 0;
        }

        private static object HandleRequest(CanonSession session, string command, Dictionary<string, object> args)
        {
            // Matching is case-sensitive; a request without a command passes null, reaches default
            // and fails as unknown.
            switch (command)
            {
                case "probe":
                    return session.Probe();
                case "open":
                    return session.Open();
                case "start_live_view":
                    return session.StartLiveView();
                case "stop_live_view":
                    return session.StopLiveView();
                case "prepare_capture":
                    return session.PrepareCapture();
                case "get_live_view_frame":
                    return session.GetLiveViewFrame();
                case "get_controls":
                    return session.GetControls();
                case "set_control":
                    return session.SetControl(GetRequiredArg(args, "key"), GetRequiredArg(args, "value"));
                case "run_command":
                    return session.RunCommand(GetRequiredArg(args, "commandKey"));
                case "capture":
                    return session.Capture(GetRequiredArg(args, "outputDir"));
                case "shutdown":
                    return session.Shutdown();
                default:
                    throw new InvalidOperationException("Unknown command: " + command);
            }
        }

        private static Dictionary<string, object> GetArgs(Dictionary<string, object> request)
        {
            object args;
            // An "args" value that is not a JSON object gives null, so commands that need
            // arguments then fail with "Missing argument".
            return request != null && request.TryGetValue("args", out args) ? args as Dictionary<string, object> : null;
        }

        private static string GetRequiredArg(Dictionary<string, object> args, string key)
        {
            var value = GetArg(args, key);
            if (value == null)
            {
                throw new InvalidOperationException("Missing argument: " + key);
            }

            return value;
        }

        /// <summary>
        /// A missing or null value gives null; numbers use the invariant culture.
        /// </summary>
        private static string GetArg(Dictionary<string, object> values, string key)
        {
            object value;
            // Invariant culture keeps a number such as 1.5 as "1.5" in any locale; a boolean
            // becomes "True" or "False".
            return values != null && values.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : null;
        }
    }
}
