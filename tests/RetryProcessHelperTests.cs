/*
 * Checks that calls made through the retry helper reach the test server and that the version query
 * keeps retrying while no server answers, ending in a WebException once no server ever appears.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using BAWebService2Server;
using DalnoVan.WebService.BAService;
using Xunit;

namespace DalnoVan.Service.Communication.Tests
{
    public class RetryProcessHelperTests : ServerTest
    {
        [Fact]
        public void RetriedCalls_ReachTheServer()
        {
            // The journal entry must show the record count (two) and the value 30 passed here.
            RetryProcessHelper.UpdateRetentionInfo(new[] { new RetentionRecord(), new RetentionRecord() }, 30, new DateTime(2026, 12, 1));
            RetryProcessHelper.AddClientLogs("alice", "pc1", new[] { new ClientLog() });
            RetryProcessHelper.CreateFolder("Docs", "Backup", "pc1");
            Assert.Contains(server.Journal, l => l.StartsWith("alice: UpdateRetentionInfo 2 records, 30 for 2026-12-01"));
            Assert.Contains("alice: AddClientLogs 1 logs of alice on pc1", server.Journal);
            // The folder is created under the storage root, nested as user, computer, folder type
            // and folder name.
            Assert.True(Directory.Exists(Path.Combine(storage, "alice", "pc1", "Backup", "Docs")));
        }

        [Fact]
        public async Task GetWebserviceVersion_RetriesUntilTheFifthFailure()
        {
            string lateUrl = FreeUrl();
            // This server only starts after three seconds, so the version call has to keep
            // retrying long enough to reach it.
            Task<BackupServer> late = Task.Delay(3000).ContinueWith(t => new BackupServer(lateUrl, "3.0.0.0", storage));
            Assert.Equal("3.0.0.0", RetryProcessHelper.GetWebserviceVersion(new BAWebService2(lateUrl)));
            (await late).Dispose();

            // At an address where no server ever starts, the retries run out and the WebException
            // reaches the caller.
            Assert.Throws<WebException>(() => RetryProcessHelper.GetWebserviceVersion(new BAWebService2(FreeUrl())));
        }
    }
}
