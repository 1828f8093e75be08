/*
 * Runs the static communication service against a local test server and checks version comparison,
 * sign-in, computer registration, password change, per-user signing of calls, bandwidth, the
 * server file location, DIME attachments and response logging. The tests assume the service starts
 * out initialized for the test user against a server reporting 4.2.0.0. Several tests start a
 * second server with an older version string and reinitialize against it to show how behavior
 * changes. Assertions read the server's journal, its last request and its stored attachments, so
 * the order of calls inside each test matters.
 */
using System;
using System.IO;
using System.Text;
using BAWebService2Server;
using DalnoVan.Known.Objects;
using DalnoVan.WebService.BAService;
using Microsoft.Web.Services2.Attachments;
using Xunit;

namespace DalnoVan.Service.Communication.Tests
{
    public class CommunicationServiceTests : ServerTest
    {
        [Fact]
        public void InitCommunicationService_TakesTheServerVersion()
        {
            Assert.Equal(new Version(4, 2, 0, 0), ServerService.Instance.Version);
            Assert.True(CommunicationService.IsServerAbove(new[] { 4, 1, 9, 9 }));
            Assert.False(CommunicationService.IsServerAbove(new[] { 4, 2, 0, 0 }));
            Assert.True(CommunicationService.IsServerAboveOrEqual(new[] { 4, 2, 0, 0 }));
            Assert.False(CommunicationService.IsServerAboveOrEqual(new[] { 4, 2, 0, 1 }));

            string oldUrl;
            StartServer("3.0.0.0", out oldUrl);
            ServerService.Instance.UpdateServerUrl(oldUrl);
            Assert.Equal(new Version(3, 0, 0, 0), ServerService.Instance.Version);
        }

        [Fact]
        public void TrySignIn_AcceptsOnlyTheRightPassword()
        {
            Exception exception;
            Assert.True(CommunicationService.TrySignIn("alice", "secret", out exception));
            Assert.Null(exception);
            // The password must not appear as plain text anywhere in the raw request the server
            // received.
            Assert.DoesNotContain("secret", server.LastRequest);
            // A failed sign-in returns false and reports its exception through the out parameter
            // instead of throwing.
            Assert.False(CommunicationService.TrySignIn("alice", "wrong", out exception));
            Assert.NotNull(exception);
        }

        [Fact]
        public void TryRegisterComputer_RefusesAComputerAlreadyRegistered()
        {
            // The error starts as null and is passed by ref; the first registration succeeds and
            // leaves it null.
            string error = null;
            Assert.True(CommunicationService.TryRegisterComputer("alice", "secret", "pc1", ref error));
            Assert.Null(error);
            // Registering the same computer name again fails, and the message names that computer.
            Assert.False(CommunicationService.TryRegisterComputer("alice", "secret", "pc1", ref error));
            Assert.Equal("The computer 'pc1' could not be registered.", error);
        }

        [Fact]
        public void TryChangePassword_ReplacesThePasswordOnlyForTheRightOne()
        {
            Exception exception;
            // A wrong current password leaves the stored one unchanged, so the next step can still
            // use the original.
            Assert.False(CommunicationService.TryChangePassword("alice", "wrong", "other"));
            Assert.True(CommunicationService.TryChangePassword("alice", "secret", "new"));
            Assert.True(CommunicationService.TrySignIn("alice", "new", out exception));
            Assert.False(CommunicationService.TrySignIn("alice", "secret", out exception));
        }

        [Fact]
        public void RefreshAndRestartService_SignCallsAsTheUserFromServer4On()
        {
            // Against the 4.2 server, restarting makes later calls carry the user's token, and the
            // journal prefixes each entry with that user.
            CommunicationService.Instance.RestartService();
            CommunicationService.Service.GetWebserviceVersion();
            Assert.Equal("alice: GetWebserviceVersion", server.Journal[server.Journal.Length - 1]);

            string oldUrl;
            BackupServer oldServer = StartServer("3.0.0.0", out oldUrl);
            CommunicationService.InitCommunicationService("alice", "secret", 10000, oldUrl, storage, false);
            Assert.False(CommunicationService.Instance.RefreshService(true));
            CommunicationService.Service.GetWebserviceVersion();
            Assert.Equal("(no token): GetWebserviceVersion", oldServer.Journal[oldServer.Journal.Length - 1]);
        }

        [Fact]
        public void GetBandwidthAndServerFileLocation_ComeFromTheServer()
        {
            Assert.True(CommunicationService.GetBandwidth() > 0);
            // Measuring bandwidth makes exactly ten GetRequestSize calls as the user, so changing
            // the number of probes breaks this count.
            Assert.Equal(10, Array.FindAll(server.Journal, l => l == "alice: GetRequestSize").Length);
            // The file location is the storage folder joined with the user name.
            Assert.Equal(Path.Combine(storage, "alice"), CommunicationService.GetServerFileLocation());
        }

        [Fact]
        public void CreateDIMEAttachemntFromBlockData_SendsTheBlockWithTheNextCall()
        {
            byte[] data = Encoding.UTF8.GetBytes("block data");
            CommunicationService.Instance.CreateDIMEAttachemntFromBlockData(new FileBlock { Data = data, fullName = @"C:\docs\a.txt" });
            // Creating the attachment only queues it on the request context; the server has
            // nothing under its id yet.
            string id = CommunicationService.Service.RequestSoapContext.Attachments[0].Id;
            Assert.Null(server.GetAttachment(id));

            // The next service call carries the queued attachment, so after it the server holds
            // the bytes, and the checksum lookup finds a result for the id but null for an unknown
            // one.
            Assert.NotNull(RetryProcessHelper.GetFileChecksumCalculationResult(id));
            Assert.Equal(data, server.GetAttachment(id));
            Assert.Null(RetryProcessHelper.GetFileChecksumCalculationResult("unknown"));
        }

        [Fact]
        public void CreateDIMEAttachemntForBatchFile_AddsBothOrNeither()
        {
            AttachmentCollection attachments = new AttachmentCollection();
            FileBlock source = new FileBlock { Data = new byte[] { 1 }, fullName = "a.src" };
            CommunicationService.Instance.CreateDIMEAttachemntForBatchFile("batch", new FileBlock { Data = new byte[] { 2 }, fullName = "a.cs" }, source, attachments);
            // A batch file and its source give two attachments.
            Assert.Equal(2, attachments.Count);

            // Reusing the same source block makes the call throw, and the count staying at two
            // shows the new batch file was not added either.
            Assert.ThrowsAny<ArgumentException>(() => CommunicationService.Instance.CreateDIMEAttachemntForBatchFile(
                "batch", new FileBlock { Data = new byte[] { 3 }, fullName = "b.cs" }, source, attachments));
            Assert.Equal(2, attachments.Count);
        }

        [Fact]
        public void GetDIMEAttachemntFromBatchFile_ReadsTheResponseAttachmentByTag()
        {
            Guid tag = Guid.NewGuid();
            // The tag's string form is the attachment id that the lookup below uses.
            CommunicationService.Service.RequestSoapContext.Attachments.Add(new Attachment(tag.ToString(), ".bat", new MemoryStream(new byte[] { 7, 8 })));
            // Any call sends the request attachment, and after it the test expects to read it back
            // from the response by its tag.
            CommunicationService.GetServerFileLocation();

            Assert.Equal(new byte[] { 7, 8 }, CommunicationService.Instance.GetDIMEAttachemntFromBatchFile(tag));
            // Reading the attachment removes it from the response attachments.
            Assert.False(CommunicationService.Service.ResponseSoapContext.Attachments.Contains(tag.ToString()));
            Guid missing = Guid.NewGuid();
            // A tag with no matching attachment throws a plain Exception whose message contains
            // the tag.
            Exception exception = Assert.Throws<Exception>(() => CommunicationService.Instance.GetDIMEAttachemntFromBatchFile(missing));
            Assert.Contains(missing.ToString(), exception.Message);
        }

        [Fact]
        public void InitResponseTracking_AppendsEachResponseToTheLogsFolder()
        {
            Directory.CreateDirectory(storage);
            // Passing true turns response tracking on, so each response is appended to
            // Responses.log in the storage folder, which must exist first.
            CommunicationService.InitCommunicationService("alice", "secret", 10000, url, storage, true);
            CommunicationService.GetServerFileLocation();
            Assert.Contains("GetServerFileLocationResponse", File.ReadAllText(Path.Combine(storage, "Responses.log")));
        }
    }
}
