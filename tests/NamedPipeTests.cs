/*
 * Checks that lines reach a named-pipe client. In each test the client subclass collects every
 * line it receives into a blocking collection, and the test waits on that collection with a
 * timeout. The first test gives the library server a line before any client exists. The second
 * writes from a raw NamedPipeServerStream that is closed right after the write.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using InterProcessContact.NamedPipe;
using Xunit;

namespace CysaLia.Tests
{
    public class NamedPipeTests
    {
        class LineServer : NamedPipeServer
        {
            public LineServer(string name) : base(name, 1) { }

            /// <summary>
            /// Holding locker4MessageStringBuilder keeps this append from interleaving with any
            /// other code that takes the same lock on the builder.
            /// </summary>
            public void Send(string line)
            {
                lock (locker4MessageStringBuilder)
                {
                    messageStringBuilder.AppendLine(line);
                }
            }
        }

        class LineClient : NamedPipeClient
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            protected override void ProcessCommands(string line)
            {
                Lines.Add(line);
            }
        }

        [Fact]
        public void QueuedLineReachesClient()
        {
            // A fresh GUID in "N" form makes the pipe name unique on every run, so tests never
            // open each other's pipes.
            string pipeName = "cysaliaTest" + Guid.NewGuid().ToString("N");
            var server = new LineServer(pipeName);
            server.Send("0");
            var client = new LineClient();
            // The client connects only while a listed process runs: this one.
            client.Init(pipeName, Process.GetCurrentProcess().ProcessName);

            string line;
            // TryTake returns false once 15 seconds pass, so a line that never arrives fails the
            // test instead of hanging it.
            Assert.True(client.Lines.TryTake(out line, 15000));
            Assert.Equal("0", line);
            server.Quit();
        }

        [Fact]
        public void LastLineBeforeServerClosesReachesClient()
        {
            string pipeName = "cysaliaTest" + Guid.NewGuid().ToString("N");
            var client = new LineClient();
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1))
            {
                client.Init(pipeName, Process.GetCurrentProcess().ProcessName);
                // This blocks until a client connects, so Init has to be called before it.
                server.WaitForConnection();
                var writer = new StreamWriter(server);
                writer.WriteLine("open");
                // Without Flush, the line could still sit in the StreamWriter's buffer when the
                // stream is disposed.
                writer.Flush();
            }

            string line;
            Assert.True(client.Lines.TryTake(out line, 5000));
            Assert.Equal("open", line);
        }
    }
}
