/*
 * Starts a PortalStandIn for each test, points both URL environment variables at its address, and
 * keeps its output in Log, where CodeFor searches. LoggedIn builds a client that logs in with
 * fixed credentials, so a StandIn must already be running.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using RenroRel.Stubs;
using Xunit;

namespace RenroRel.Tests
{
    /// <summary>
    /// A fresh portal stand-in for one test, on a free loopback port, with the program's two URL
    /// settings pointed at it and no saved session.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        internal readonly StringWriter Log = new StringWriter();
        internal readonly PortalStandIn Server;

        internal StandIn(string dataFile = null)
        {
            Assert.StartsWith(Sandbox.Root, Sandbox.SessionFile);
            // Port 0 leaves the choice of a free port to the system. The synchronized wrapper
            // keeps writes from the server's threads from interleaving in Log.
            Server = new PortalStandIn(0, dataFile ?? DataFile, TextWriter.Synchronized(Log));
            Environment.SetEnvironmentVariable("BELVILIX_PORTAL_URL", Server.Url);
            Environment.SetEnvironmentVariable("BELVILIX_TOOLBOX_URL", Server.Url);
            // Removes any session left by an earlier test so each test starts logged out.
            SessionStore.Clear();
        }

        internal static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"); }
        }

        internal string CodeFor(string email)
        {
            // Returns the six digits from the first matching log line. Regex.Escape makes dots in
            // the address match literally, and with no match the result is an empty string.
            return Regex.Match(Log.ToString(), "verification code for " + Regex.Escape(email) + ": ([0-9]{6})").Groups[1].Value;
        }

        internal static BelvilixApiClient LoggedIn()
        {
            var client = new BelvilixApiClient();
            client.Login("demo", "demo-pass-1");
            return client;
        }

        public void Dispose()
        {
            Server.Dispose();
            SessionStore.Clear();
        }
    }
}
