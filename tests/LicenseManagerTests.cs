/*
 * Each test builds a LicenseManager with Licence.Build over an in-memory dictionary that plays the
 * file store and a function that answers each service url. The answers are made by Licence.Service
 * or Licence.Answer. The tests only check what A, C and the store show after mk and c, not how
 * they do it.
 */
using System;
using System.Collections.Generic;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    public sealed class LicenseManagerTests
    {
        [Fact]
        public void AnActivatedAndValidatedKeyGrantsAndIsStoredForTheNextStart()
        {
            // Handing the same dictionary to a second manager makes that manager start from what
            // the first one stored.
            Dictionary<string, string> files = new Dictionary<string, string>();
            LicenseManager manager = Licence.Build(files, Licence.Service("granted"));
            Assert.False(manager.A("any"));
            manager.mk("KEY-1");
            Assert.True(manager.A("any"));
            // Exactly one entry must be stored, and its text must begin with the key.
            Assert.StartsWith("KEY-1", Assert.Single(files).Value);

            // Read back at the next start, the key grants only once the service validates it again.
            LicenseManager restarted = Licence.Build(files, Licence.Service("granted"));
            Assert.False(restarted.A("any"));
            restarted.c();
            Assert.True(restarted.A("any"));
        }

        [Fact]
        public void ARefusedThrownOrUnvalidatedActivationDoesNotGrant()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            // Four ways to fail: a 404 with a body, a thrown exception, an answer of "disabled",
            // and a status of 0 with no body.
            Func<string, LicenseManager.kl>[] services =
            {
                url => Licence.Answer(404, "{\"detail\":\"not found\"}"),
                url => { throw new InvalidOperationException("unreachable"); },
                Licence.Service("disabled"),
                url => Licence.Answer(0, null)
            };
            foreach (Func<string, LicenseManager.kl> service in services)
            {
                LicenseManager manager = Licence.Build(files, service);
                manager.mk("KEY-1");
                Assert.False(manager.A("any"));
                Assert.Contains("not licensed", manager.C());
            }
            // No failed activation may leave a key in the store.
            Assert.Empty(files);
        }

        [Fact]
        public void ARevokedKeyStopsGrantingAndIsDeletedWhileAFailedRefreshKeepsIt()
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            string validation = "granted";
            bool reachable = true;
            // The function reads reachable and validation on every call, so the test can change
            // the service between the calls to c.
            LicenseManager manager = Licence.Build(files, url => reachable ? Licence.Service(validation)(url) : Licence.Answer(0, null));
            manager.mk("KEY-1");

            // An unreachable service stops A from granting but keeps the stored key for a later
            // try.
            reachable = false;
            manager.c();
            Assert.False(manager.A("any"));
            Assert.Single(files);

            reachable = true;
            manager.c();
            Assert.True(manager.A("any"));

            // A revoked answer both stops granting and removes the stored key.
            validation = "revoked";
            manager.c();
            Assert.False(manager.A("any"));
            Assert.Empty(files);
        }
    }
}
