using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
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
        readonly NamedPipeClientStream client = new NamedPipeClientStream(".", "acculine-ipc", PipeDirection.InOut);

        public Wrapper()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccuLineWrapper.exe");
            Process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false });
            client.Connect(10000);
        }

        public void Send(string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json + "\f");
            client.Write(bytes, 0, bytes.Length);
        }

        public string Ask(string json)
        {
            Send(json);
            var buffer = new byte[256];
            return Encoding.UTF8.GetString(buffer, 0, client.Read(buffer, 0, buffer.Length));
        }

        public void Dispose()
        {
            client.Dispose();
            if (!Process.WaitForExit(10000))
                Process.Kill();
        }
    }

    public class WrapperTests
    {
        [Fact]
        public void InitializeAnswersZero()
        {
            using (var wrapper = new Wrapper())
                Assert.Equal("0", wrapper.Ask("{\"command\":\"initialize\"}"));
        }
    }
}
