/*
 * Runs the built wrapper as its own Mono process for each test and checks its answers over a named
 * pipe. Wrapper sets the version the process should report, connects as the pipe client and ends
 * each request with a form feed; Ask takes a single read as the reply. WrapperTests builds JSON
 * requests from a command and string arguments and gives each test a fresh temporary folder. Most
 * tests go through Initialized, because commands sent before initialize answer failure values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Xunit;

// The pipe has one fixed name, so only one wrapper may run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccuLine.Tests
{
    /// <summary>
    /// Starts the built AccuLineWrapper.exe under Mono, as the README does, and talks to it over the pipe.
    /// </summary>
    public sealed class Wrapper : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// The name must match the pipe the wrapper serves, or Connect in the constructor throws
        /// after ten seconds.
        /// </summary>
        readonly NamedPipeClientStream client = new NamedPipeClientStream(".", "acculine-ipc", PipeDirection.InOut);

        public Wrapper(string version = "1.2.3.4")
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccuLineWrapper.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["ACCULINE_VERSION"] = version;
            Process = Process.Start(start);
            client.Connect(10000);
        }

        public void Send(string json)
        {
            // The form feed ends each request, so two Sends in a row stay two separate messages.
            var bytes = Encoding.UTF8.GetBytes(json + "\f");
            client.Write(bytes, 0, bytes.Length);
        }

        public string Ask(string json)
        {
            Send(json);
            var buffer = new byte[256];
            // Whatever the first Read returns, up to 256 bytes, is taken as the whole reply, with
            // no terminator looked for; the answers checked here are short numbers or True/False.
            return Encoding.UTF8.GetString(buffer, 0, client.Read(buffer, 0, buffer.Length));
        }

        public void Dispose()
        {
            client.Dispose();
            // Closing the client first ends the pipe for the wrapper, which then has ten seconds
            // to exit before it is killed.
            if (!Process.WaitForExit(10000))
                Process.Kill();
        }
    }

    public class WrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own random
        /// folder, which Dispose deletes with its contents.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// With no args this gives an empty array, e.g. {"command":"isReady","args":[]}.
        /// </summary>
        static string Request(string command, params string[] args) => JsonConvert.SerializeObject(new { command, args });

        static Wrapper Initialized(string version = "1.2.3.4")
        {
            var wrapper = new Wrapper(version);
            // The reply is read and dropped so that the test's next Ask does not receive it.
            wrapper.Ask(Request("initialize"));
            return wrapper;
        }

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void InitializeAnswersZero()
        {
            using (var wrapper = new Wrapper())
                Assert.Equal("0", wrapper.Ask("{\"command\":\"initialize\"}"));
        }

        [Fact]
        public void IsReadyAfterInitializeAnswersZero()
        {
            using (var wrapper = Initialized())
                Assert.Equal("0", wrapper.Ask(Request("isReady")));
        }

        [Fact]
        public void GetApiVersionAnswersThePackedVersion()
        {
            using (var wrapper = Initialized())
                Assert.Equal(((1u << 24) | (2u << 16) | (3u << 8) | 4u).ToString(), wrapper.Ask(Request("getApiVersion")));
            using (var wrapper = Initialized("1.2.3"))
                Assert.Equal(((1u << 24) | (2u << 16) | (3u << 8)).ToString(), wrapper.Ask(Request("getApiVersion")));
        }

        [Fact]
        public void StartAnswersTrue()
        {
            using (var wrapper = Initialized())
                Assert.Equal("True", wrapper.Ask(Request("start")));
        }

        [Fact]
        public void TakeSnapshotWritesTheFileUnderItsNonAsciiName()
        {
            // The non-ASCII name checks that the path survives UTF-8 encoding through the JSON and
            // the pipe.
            var path = Path.Combine(folder, "スナップ.txt");
            using (var wrapper = Initialized())
                Assert.Equal("0", wrapper.Ask(Request("takeSnapshot", path)));
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void TakeSnapshotWithInfoWritesTheSettings()
        {
            var path = Path.Combine(folder, "info.txt");
            using (var wrapper = Initialized())
                Assert.Equal("0", wrapper.Ask(Request("takeSnapshotWithInfo", path)));
            Assert.Contains("version=1.2.3.4", File.ReadAllText(path));
        }

        [Fact]
        public void CommandsBeforeInitializeAnswerTheirFailureValues()
        {
            using (var wrapper = new Wrapper())
            {
                Assert.Equal("-3", wrapper.Ask(Request("isReady")));
                Assert.Equal("0", wrapper.Ask(Request("getApiVersion")));
                Assert.Equal("False", wrapper.Ask(Request("start")));
                Assert.Equal("-1", wrapper.Ask(Request("takeSnapshot", Path.Combine(folder, "snap.txt"))));
            }
        }

        [Fact]
        public void SnapshotInAMissingFolderAnswersMinusOneAndTheProgramGoesOn()
        {
            using (var wrapper = Initialized())
            {
                // The snapshot fails because the folder does not exist, and the start that follows
                // shows the wrapper still answers.
                Assert.Equal("-1", wrapper.Ask(Request("takeSnapshot", Path.Combine(folder, "missing", "snap.txt"))));
                Assert.Equal("True", wrapper.Ask(Request("start")));
            }
        }

        [Fact]
        public void UnknownCommandAndMalformedJsonGetNoReply()
        {
            using (var wrapper = new Wrapper())
            {
                // If either message got a reply, the next Ask would read it instead of the answer
                // to initialize.
                wrapper.Send(Request("unknown"));
                wrapper.Send("{bad");
                Assert.Equal("0", wrapper.Ask(Request("initialize")));
            }
        }

        [Fact]
        public void DisconnectEndsTheProcess()
        {
            var wrapper = Initialized();
            wrapper.Dispose();
            // Exit code 0 shows the process ended by itself after the client closed the pipe.
            Assert.Equal(0, wrapper.Process.ExitCode);
        }
    }
}
