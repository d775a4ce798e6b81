/*
 * Each test gets a fresh instance, so the constructor starts a new server with one configured user
 * and a new temporary folder, and Dispose stops the server and deletes the folder. The tests check
 * the client's authentication, quota reading and file storage, and which exception it throws for a
 * local missing file, a service error and an unreachable endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace taldario.AttachMe.Tests
{
    // Each test drives the real AttachMe class against the stand-in service, started on a free loopback port.
    public class AttachMeTests : IDisposable
    {
        private readonly String folder = Directory.CreateTempSubdirectory().FullName;
        private readonly WebApplication server;
        private readonly String endpoint;
        private readonly AttachMe attachMe;

        public AttachMeTests()
        {
            // Port 0 lets the system pick a free port. The Users:0 keys fill the first entry of
            // the Users array that Build reads, giving a 10-byte upload limit and 3-day expiry.
            this.server = AttachMeServer.Program.Build(new String[] { "--urls=http://127.0.0.1:0",
                "--Storage=" + Path.Combine(this.folder, "storage"), "--Users:0:Key=tester",
                "--Users:0:Secret=secret", "--Users:0:UploadSize=10", "--Users:0:ExpireDays=3" });
            this.server.StartAsync().Wait();
            // The real port is only known after StartAsync has finished, so the endpoint is read
            // from Urls at this point.
            this.endpoint = this.server.Urls.First() + "/api/v1/";
            this.attachMe = new AttachMe("tester", "secret", this.endpoint);
        }

        public void Dispose()
        {
            this.server.StopAsync().Wait();
            Directory.Delete(this.folder, true);
        }

        private String WriteFile(String name, String content)
        {
            var path = Path.Combine(this.folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void TestApiIsTrueOnlyWithTheRightSecret()
        {
            // A wrong secret gives a hash the server does not accept, so the request is refused
            // and TestApi returns false.
            Assert.False(new AttachMe("tester", "wrong", this.endpoint).TestApi());
            Assert.True(this.attachMe.TestApi());
        }

        [Fact]
        public void GetUserQuotasGivesTheUsersQuota()
        {
            var quota = this.attachMe.GetUserQuotas();
            Assert.Equal(10, quota.UploadSize);
            Assert.Equal(3, quota.ExpireDays);
        }

        [Fact]
        public void UploadAttachmentStoresTheFilesAsOneAttachment()
        {
            var attachment = this.attachMe.UploadAttachment(new String[] { WriteFile("a.txt", "hello"), WriteFile("b.txt", "you") });
            var id = attachment.Url.Split('/').Last();
            Assert.Equal(this.endpoint + "attachment/" + id, attachment.Url);
            // The server adds 3 days at request time, so the tolerance of 0.01 days (about 14
            // minutes) covers the time between the upload and this check.
            Assert.InRange((DateTimeOffset.Parse(attachment.Expires) - DateTimeOffset.UtcNow).TotalDays, 2.99, 3);
            // Every file of one upload lands in storage/<id> under its own file name.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(this.folder, "storage", id, "a.txt")));
            Assert.Equal("you", File.ReadAllText(Path.Combine(this.folder, "storage", id, "b.txt")));
        }

        [Fact]
        public void UploadAttachmentRefusesAMissingFileBeforeSending()
        {
            // Nothing listens on port 1, so this exception can only come from a check made before
            // anything is sent.
            var nothingListens = new AttachMe("tester", "secret", "http://127.0.0.1:1/api/v1/");
            Assert.Throws<FileNotFoundException>(() => nothingListens.UploadAttachment(Path.Combine(this.folder, "missing.txt")));
        }

        [Fact]
        public void UploadAttachmentOverTheQuotaThrowsTheServicesMessage()
        {
            // "eleven byte" is 11 bytes, one over the limit of 10, so the server refuses it and
            // the client passes on its message.
            var error = Assert.Throws<WebException>(() => this.attachMe.UploadAttachment(WriteFile("big.txt", "eleven byte")));
            Assert.Contains("larger than the upload size of 10 bytes", error.Message);
        }

        [Fact]
        public void ARequestThatCannotBeSentThrowsApplicationException()
        {
            var nothingListens = new AttachMe("tester", "secret", "http://127.0.0.1:1/api/v1/");
            Assert.Throws<ApplicationException>(() => nothingListens.GetUserQuotas());
        }
    }
}
