/*
 * One server process is started for the whole "server" collection, on a free loopback port. It is
 * found by walking up from the test output directory to the repository folder holding the built
 * server. Construction blocks until the port accepts connections, so every test begins with a
 * reachable server. NewAccount registers a unique user on each call, and Dispose kills the process
 * at the end of the collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Cydalor.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/CalendarServer, built beforehand) on a free loopback port
    /// for the tests of one collection, and signs up fresh accounts on it.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Owned by this fixture and killed in Dispose.
        /// </summary>
        readonly Process process;
        public readonly string Address;

        public StandInServer()
        {
            // The loop climbs one directory at a time. TrimEnd removes a trailing slash so that
            // GetDirectoryName returns the parent and not the same directory.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var dll = Path.Combine(root, "stubs", "CalendarServer", "bin", "Debug", "net10.0", "CalendarServer.dll");
            // Binding to port 0 finds a free port, which is released again so the server can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            Address = "http://127.0.0.1:" + port;
            // The server is run as a dll through dotnet, and --urls makes it listen on the chosen
            // address.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Address) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both redirected streams are read and thrown away, so the server never stalls on a
            // full output pipe.
            process.OutputDataReceived += delegate { }; process.BeginOutputReadLine();
            process.ErrorDataReceived += delegate { }; process.BeginErrorReadLine();
            // Up to 200 tries 100 ms apart, about 20 seconds, before giving up.
            for (int i = 0; i < 200; i++)
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("the stand-in server did not start");
        }

        /// <summary>A client signed in to a new account.</summary>
        public Client NewAccount()
        {
            var session = new Client(Address, "");
            // A GUID in the name makes each account new, so no test sees another test's entries.
            session.Token = session.Get<LoginResult>("POST", "/api/register", new { platform = "Windows", name = "t" + Guid.NewGuid().ToString("N"), password = "password-123", invite = "INVITE" }).Result.token;
            return session;
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited. That is
        /// swallowed so the process is still disposed.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
    }

    /// <summary>
    /// Test classes marked with this collection share one server instance and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServer> { }
}
