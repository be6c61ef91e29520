using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BridgeTests
{
    /// <summary>
    /// One bridge exe started under mono, talked to in JSON lines as the photo-booth program does.
    /// </summary>
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// The controls both bridges offer, in the order get_controls lists them.
        /// </summary>
        public static readonly string[] ControlKeys =
        {
            "aemode", "imagequality", "drivemode", "meteringmode", "iso", "shutterspeed", "aperture", "exposurecompensation", "picturestyle", "focusmode", "evfafmode"
        };

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private readonly Process process;
        private int nextId;

        private Bridge(string exeName)
        {
            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
        }

        public static Bridge StartNikon()
        {
            return new Bridge("NikonSdkBridge.exe");
        }

        public static Bridge StartCanon()
        {
            return new Bridge("CanonEdsdkBridge.exe");
        }

        /// <summary>
        /// A fresh folder holding a file that stands for the Nikon SDK's MD3 module.
        /// </summary>
        public static string NewMd3File()
        {
            var path = Path.Combine(NewFolder(), "Type0024.md3");
            File.WriteAllText(path, "module");
            return path;
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "bridge-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Sends one request and returns its reply, checking that the reply echoes the request's id.
        /// </summary>
        public Dictionary<string, object> Send(string command, object args = null)
        {
            var id = (++nextId).ToString();
            var reply = SendLine(Serializer.Serialize(new { id, command, args }));
            if ((string)reply["id"] != id)
            {
                throw new InvalidOperationException("Reply to another request: " + Serializer.Serialize(reply));
            }

            return reply;
        }

        /// <summary>
        /// Sends a request and returns its result, failing with the bridge's error when ok is false.
        /// </summary>
        public Dictionary<string, object> Call(string command, object args = null)
        {
            var reply = Send(command, args);
            if (!(bool)reply["ok"])
            {
                throw new InvalidOperationException(command + " failed: " + reply["error"]);
            }

            return (Dictionary<string, object>)reply["result"];
        }

        /// <summary>
        /// The items of a JSON array in a reply.
        /// </summary>
        public static List<T> Items<T>(object array)
        {
            return ((ArrayList)array).Cast<T>().ToList();
        }

        public Dictionary<string, object> SendLine(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            var replyLine = process.StandardOutput.ReadLine();
            if (replyLine == null)
            {
                throw new InvalidOperationException("The bridge ended without a reply.");
            }

            return Serializer.Deserialize<Dictionary<string, object>>(replyLine.TrimStart('\uFEFF'));
        }

        public bool ExitsWithin(int milliseconds)
        {
            return process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            process.Dispose();
        }
    }
}
