/*
 * Tests the static e-mail service against the test server: the choice of mail language by server
 * version, the sent events, mails and reports sent on another thread, and the plain-report
 * fallback for servers below version 4. Because the service keeps static state, the constructor
 * resets it to English before each test. Mails sent on other threads are checked with WaitFor on
 * the server journal rather than right after the call.
 */
using System;
using BAWebService2Server;
using DalnoVan.WebService.BAService;
using Xunit;

namespace DalnoVan.Service.Communication.Tests
{
    public class EMailServiceTests : ServerTest
    {
        /// <summary>
        /// The two messages pair with the two dates, which is why the report tests expect two log
        /// lines.
        /// </summary>
        private static readonly string[] logMessages = { "Backup started", "Backup finished" };
        private static readonly DateTime[] logDates = { DateTime.Now, DateTime.Now };

        public EMailServiceTests()
        {
            // xUnit builds a new instance for each test, so every test starts from English on the
            // main server, even after a test has switched the language or the server.
            EMailService.InitService("EN", 10000, "alice", "secret", url);
        }

        [Fact]
        public void InitService_SetsTheMailLanguageByServerVersion()
        {
            // On the 4.2 server, DK is sent as DA and the unknown XX falls back to EN, as the
            // journal check below shows.
            EMailService.InitService("DK", 10000, "alice", "secret", url);
            EMailService.SendKeyByEmail("alice", url);
            EMailService.InitService("XX", 10000, "alice", "secret", url);
            EMailService.SendKeyByEmail("alice", url);
            Assert.Equal(new[] { "Installer: mail to alice: CREMail DA ", "Installer: mail to alice: CREMail EN " },
                Array.FindAll(server.Journal, l => l.Contains("CREMail")));

            string oldUrl;
            BackupServer oldServer = StartServer("3.10.4.0", out oldUrl);
            CommunicationService.InitCommunicationService("alice", "secret", 10000, oldUrl, storage, false);
            // On this older server NL is kept as it is, but DE falls back to EN, so which
            // languages are accepted depends on the server version.
            EMailService.InitService("NL", 10000, "alice", "secret", oldUrl);
            EMailService.SendKeyByEmail("alice", oldUrl);
            EMailService.InitService("DE", 10000, "alice", "secret", oldUrl);
            EMailService.SendKeyByEmail("alice", oldUrl);
            Assert.Equal(new[] { "Installer: mail to alice: CREMail NL ", "Installer: mail to alice: CREMail EN " },
                Array.FindAll(oldServer.Journal, l => l.Contains("CREMail")));
        }

        [Fact]
        public void SendPasswordAndKeyByEmail_RaiseTheirEventOnlyWhenTheMailIsSent()
        {
            int passwordEvents = 0, keyEvents = 0;
            DalnoVan.Known.Objects.Framework.Action onPassword = () => passwordEvents++, onKey = () => keyEvents++;
            EMailService.PasswordByEMailSent += onPassword;
            EMailService.KeyByEMailSent += onKey;
            // The events are static, so the handlers are removed in finally; otherwise they would
            // keep counting in later tests.
            try
            {
                EMailService.SendPasswordByEmail("alice", url);
                EMailService.SendKeyByEmail("alice", url);
                // For an unknown user no mail is sent and neither event is raised, so each counter
                // ends at one and the journal holds only two mails.
                EMailService.SendPasswordByEmail("nobody", url);
                EMailService.SendKeyByEmail("nobody", url);
            }
            finally
            {
                EMailService.PasswordByEMailSent -= onPassword;
                EMailService.KeyByEMailSent -= onKey;
            }
            Assert.Equal(1, passwordEvents);
            Assert.Equal(1, keyEvents);
            Assert.Equal(2, Array.FindAll(server.Journal, l => l.Contains(": mail to")).Length);
        }

        [Fact]
        public void SendEmailThreaded_SendsTheMailAsTheUser()
        {
            // Both overloads send as the user; WaitFor is needed because the mail goes out on
            // another thread, and the assertion expects a non-null result once the entry appears
            // in the journal.
            EMailService.SendEmailThreaded("Subject", "Body");
            EMailService.SendEmailThreaded("Other", "alice", "secret", "Text");
            Assert.NotNull(WaitFor(server, "alice: mail to alice: Subject Body"));
            Assert.NotNull(WaitFor(server, "alice: mail to alice: Other Text"));
        }

        [Fact]
        public void SendEmailThreaded_SendsReportsWithTheirLogs()
        {
            // Without log arrays the report carries zero log lines; with the two arrays it carries
            // two.
            EMailService.SendEmailThreaded(new BackupReportInfo(), "alice", "secret");
            Assert.NotNull(WaitFor(server, "report mail to alice in EN with 0 log lines"));
            EMailService.SendEmailThreaded(new BackupReportInfo(), "alice", "secret", logMessages, logDates);
            Assert.NotNull(WaitFor(server, "report mail to alice in EN with 2 log lines"));
        }

        [Fact]
        public void SendEmailThreaded_FallsBackToThePlainReportBelowServer4()
        {
            string oldUrl;
            BackupServer oldServer = StartServer("3.12.0.0", out oldUrl);
            CommunicationService.InitCommunicationService("alice", "secret", 10000, oldUrl, storage, false);
            EMailService.InitService("EN", 10000, "alice", "secret", oldUrl);
            EMailService.SendEmailThreaded(new BackupReportInfo(), "alice", "secret", logMessages, logDates);
            Assert.NotNull(WaitFor(oldServer, "report mail to alice in EN with 0 log lines"));
            Assert.Equal(5, Array.FindAll(oldServer.Journal, l => l.Contains("SendStatusReportEMail_Ex refused")).Length);
        }

        [Fact]
        public void SendReportOnlyThreaded_SavesTheReportWithoutMail()
        {
            // The report-only methods save the backup report with two log lines and the restore
            // report with one, and never send a report mail.
            EMailService.SendBackupReportOnlyThreaded(new BackupReportInfo(), "alice", "secret", logMessages, logDates);
            EMailService.SendRestoreReportOnlyThreaded(new BackupReportInfo(), "alice", "secret", new[] { "Restored" }, new[] { DateTime.Now });
            Assert.NotNull(WaitFor(server, "saved report of alice in EN with 2 log lines"));
            Assert.NotNull(WaitFor(server, "saved report of alice in EN with 1 log lines"));
            Assert.DoesNotContain(server.Journal, l => l.Contains("report mail"));
        }
    }
}
