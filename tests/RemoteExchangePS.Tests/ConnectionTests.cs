/*
 * Checks the parts apart from the mailbox jobs: building credentials, closing a connection, and
 * the type text that traces carry.
 */
using System;
using System.IO;
using Exchange.Mailbox.Backup;
using RemoteExchangePS.Stubs;
using Xunit;

namespace RemoteExchangePS.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void CreateCredencialsGivesNullForEmptyUserOrPassword()
        {
            // An empty user or an empty password gives null; otherwise the user name keeps its
            // domain prefix and the password reads back unchanged.
            Assert.Null(RemoteExec.CreateCredencials("", "secret"));
            Assert.Null(RemoteExec.CreateCredencials("admin", ""));

            var cred = RemoteExec.CreateCredencials(@"CORP\admin", "s3cret");
            Assert.Equal(@"CORP\admin", cred.UserName);
            Assert.Equal("s3cret", cred.GetNetworkCredential().Password);
        }

        [Fact]
        public void CloseConnectionsClosesBothSessions()
        {
            RemoteExec exec = StandInServer.Connect(Path.Combine(AppContext.BaseDirectory, "store.json"));

            exec.CloseConnections();

            // After CloseConnections, GetExchangeServers and GetDirBackupFolder must both throw,
            // which the test name takes as both sessions being closed.
            Assert.ThrowsAny<Exception>(() => exec.GetExchangeServers());
            Assert.ThrowsAny<Exception>(() => exec.GetDirBackupFolder(AppContext.BaseDirectory));
        }

        [Fact]
        public void TraceGivesEachTypesText()
        {
            // Each TraceType maps to a word, e.g. INFO to "Information", while the message text
            // passes through unchanged.
            Assert.Equal("Information", DebugMessage.Trace(TraceType.INFO, "connected").MessageType);
            Assert.Equal("Error", DebugMessage.Trace(TraceType.ERROR, "failed").MessageType);

            DebugMessage debug = DebugMessage.Trace(TraceType.DEBUG, "Get-ExchangeServer");
            Assert.Equal("Debug", debug.MessageType);
            Assert.Equal("Get-ExchangeServer", debug.Message);
        }
    }
}
