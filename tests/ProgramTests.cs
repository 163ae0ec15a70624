/*
 * These tests drive the built settings downloader end to end, with all network traffic kept on the
 * loopback interface. A local HttpListener serves a fixed JSON body. Run starts the program under
 * script, points it at that server through SETTING_URL, and types keys after each expected prompt.
 * The tests check the password echo, that the downloaded file replaces the old one, and how
 * failures are reported for each key choice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MBSettingDL.Tests
{
    public class ProgramTests
    {
        static readonly byte[] Served = Encoding.UTF8.GetBytes("{\"theme\":\"dark\"}\n");
        /// <summary>
        /// Initialised after Served, so the server starts once, on first use of the class.
        /// </summary>
        static readonly string Prefix = StartServer();

        // Answers /settings.json with Served and any other path with 404.
        static string StartServer()
        {
            // Port 0 makes the OS choose a free port; the probe is stopped so HttpListener can
            // bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    // GetContext blocks, so this background loop serves requests one at a time for
                    // the life of the test process.
                    var context = listener.GetContext();
                    if (context.Request.Url.AbsolutePath == "/settings.json")
                        context.Response.OutputStream.Write(Served);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            return prefix;
        }

        // Runs the built program in a terminal (script) in dir; steps alternate between text to
        // wait for and keys to type once it has shown and the program waits for them. Returns all
        // that the program printed.
        static string Run(string dir, string file, params string[] steps)
        {
            // script gives the program a pseudo-terminal so its key-by-key console input works; -e
            // passes on the child's exit code and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", "-qec \"dotnet " + Path.Combine(AppContext.BaseDirectory, "MBSettingDL.dll") + "\" /dev/null")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["SETTING_URL"] = Prefix + file;
            using var program = Process.Start(start);
            // Killing the whole tree after 30 seconds ends the output stream, so a stuck program
            // fails an assertion instead of hanging the test.
            using var timeout = new Timer(_ => program.Kill(true), null, 30000, Timeout.Infinite);
            var output = new StringBuilder();
            for (int i = 0; i < steps.Length; i += 2)
            {
                // The search starts at the current length so a repeated prompt, such as a second
                // "Enter Password: ", needs fresh output to match.
                int from = output.Length;
                while (output.ToString().IndexOf(steps[i], from, StringComparison.Ordinal) < 0)
                {
                    int c = program.StandardOutput.Read();
                    Assert.True(c >= 0, "Waited for " + steps[i] + " in:\n" + output);
                    output.Append((char)c);
                }
                // A program still running 300 ms after the prompt is taken to be waiting for the
                // key.
                Assert.False(program.WaitForExit(300), "Ended without waiting for a key:\n" + output);
                program.StandardInput.Write(steps[i + 1]);
                program.StandardInput.Flush();
            }
            return output.Append(program.StandardOutput.ReadToEnd()).ToString();
        }

        [Fact]
        public void WrongEntryAsksAgainThenRightOneDownloads()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Making the old file longer than the served body shows that the download replaces the
            // whole file rather than overwriting only its start.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "an older and longer settings file");
            string output = Run(dir, "settings.json",
                "Enter Password: ", "wrong\r",
                "Enter Password: ", "<PASSWX\x7f\x7fWORD>\r",
                "Operation successfull.", "x");
            // "wrong" echoes five asterisks. "<PASSWX" echoes seven, each DEL echoes "\b \b" to
            // remove one, and "WORD>" adds five, leaving "<PASSWORD>".
            Assert.Contains("Enter Password: *****\r\nEnter Password: *******\b \b\b \b*****\r\nOperation successfull.", output);
            Assert.Equal(Served, File.ReadAllBytes(Path.Combine(dir, "settings.json")));
        }

        [Theory]
        [InlineData(true, "Program should run as administrator.", "x", false)]
        [InlineData(false, "Error accoured:\r\nThe remote server returned an error: (404) Not Found.", "c", true)]
        [InlineData(false, "Error accoured:\r\nThe remote server returned an error: (404) Not Found.", "x", false)]
        public void FailureIsReported(bool folderInTheWay, string report, string key, bool fullException)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            if (folderInTheWay)
                Directory.CreateDirectory(Path.Combine(dir, "settings.json"));
            // The served path is unknown, so the server answers 404. The chosen key and "y" are
            // sent in one write after the report appears.
            string output = Run(dir, "missing.json", "Enter Password: ", "<PASSWORD>\r", report, key + "y");
            // Only the "c" key makes the output include the full WebException text.
            Assert.Equal(fullException, output.Contains("System.Net.WebException:"));
        }
    }
}
