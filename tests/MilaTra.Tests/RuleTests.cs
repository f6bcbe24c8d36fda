/*
 * Tests the shared user file, DomainAcl and UrlNormalizer. Each shared-file test uses a fresh
 * GUID-named file under CommonApplicationData\JalviDex and deletes it afterwards. One edits the
 * saved JSON to check that a checksum mismatch makes LoadUsers return null; another holds
 * SharedUserManager's private semaphore while a thread whose SynchronizationContext never runs
 * posted work calls SaveUsers.
 */
using MelteTia.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MilaTra.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the shared list's checksum, the domain lists and URL normalisation.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SharedUserList_IsRefusedWhenItsChecksumDoesNotMatch()
        {
            // A GUID in the name keeps test runs from sharing a file.
            var fileName = $"shared-{Guid.NewGuid():N}.json";
            using (var writer = new SharedUserManager(fileName))
            {
                Assert.True(writer.SaveUsers(new List<User> { new User { UserId = Guid.NewGuid(), Username = "kid" } }));
            }

            // Loading goes through a fresh instance built on the same file name.
            using (var reader = new SharedUserManager(fileName))
            {
                Assert.Equal("kid", reader.LoadUsers()[0].Username);
            }

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviDex", fileName);
            // Only the user name changes, so the checksum already stored no longer matches the
            // contents.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"kid\"", "\"intruder\""));
            using (var reader = new SharedUserManager(fileName))
            {
                // Nothing new to pass on: not a list without users.
                Assert.Null(reader.LoadUsers());
            }
            File.Delete(path);
        }

        [Fact]
        public void SharedUserList_SavedFromABlockedUiThreadWhileALoadHoldsTheFile()
        {
            var fileName = $"shared-{Guid.NewGuid():N}.json";
            using (var manager = new SharedUserManager(fileName))
            {
                // Holding the private semaphore forces SaveUsers to wait for it.
                var file = (SemaphoreSlim)typeof(SharedUserManager).GetField("_fileSemaphore", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                file.Wait();
                bool saved = false;
                var ui = new Thread(() =>
                {
                    // Under this context anything posted back never runs, so SaveUsers only
                    // returns if it finishes without resuming on the captured context.
                    SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
                    saved = manager.SaveUsers(new List<User>());
                }) { IsBackground = true };
                ui.Start();
                // Gives the save time to start waiting on the held semaphore before it is
                // released.
                Thread.Sleep(200);
                file.Release();
                // A save stuck on the dropped continuation fails the Join within 10 seconds
                // instead of hanging the run.
                Assert.True(ui.Join(10000) && saved, "SaveUsers deadlocked");
            }
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviDex", fileName));
        }

        /// <summary>A UI thread blocked in a call: what is posted to it never runs.</summary>
        private class BlockedUiContext : SynchronizationContext
        {
            /// <summary>
            /// The callback is dropped, never run.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public void DomainAcl_MatchesSubdomainsOnlyWhenTheRuleAllowsThem()
        {
            var acl = new DomainAcl();
            // true lets the rule cover subdomains, so a.b.example.com matches it.
            acl.AddToWhitelist("example.com", true);
            acl.AddToWhitelist("docs.test", false);
            acl.AddToBlacklist("ads.example.com", false);

            Assert.True(acl.IsDomainInWhitelist("https://a.b.example.com/page"));
            // badexample.com ends in "example.com" but is a different domain, so it does not
            // match.
            Assert.False(acl.IsDomainInWhitelist("badexample.com"));
            // Input without a scheme is accepted and its path is ignored.
            Assert.True(acl.IsDomainInWhitelist("docs.test/guide"));
            Assert.False(acl.IsDomainInWhitelist("www.docs.test"));
            Assert.True(acl.IsUrlAllowed("http://news.example.com"));
            // The block entry wins for ads.example.com although example.com's allow rule covers
            // subdomains.
            Assert.False(acl.IsUrlAllowed("http://ads.example.com"));
            // Unparsable input yields false rather than an exception.
            Assert.False(acl.IsDomainInWhitelist("http://[bad"));
        }

        [Fact]
        public void UrlNormalizer_KeepsHostPathAndQuery()
        {
            Assert.Equal("www.youtube.com", UrlNormalizer.NormalizeUrl("https://www.youtube.com/"));
            Assert.Equal("youtube.com/watch?v=1", UrlNormalizer.NormalizeUrl("youtube.com/watch?v=1"));
            // The port stays part of the result.
            Assert.Equal("localhost:8080/api", UrlNormalizer.NormalizeUrl("http://localhost:8080/api"));
            // Input that cannot be parsed comes back unchanged, as does whitespace below.
            Assert.Equal("http://[bad", UrlNormalizer.NormalizeUrl("http://[bad"));
            Assert.Equal(" ", UrlNormalizer.NormalizeUrl(" "));
        }
    }
}
