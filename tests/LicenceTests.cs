using System.Reflection;
using System.Threading.Tasks;
using Peltaren.ServerStub;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>
    /// In the server collection, so these tests never run alongside others in it.
    /// </summary>
    [Collection("server")]
    public class LicenceTests
    {
        [Fact]
        public async Task ActivationAndLoginAreRefusedAndTheGuardStaysShut()
        {
            var svc = new LicenseService(new PeltarenHttpClient());
            var act = await svc.ActivateAsync("ABCD-1234", "办公室", "PC");
            Assert.False(act.Success);
            Assert.Equal(StubServer.LicenceRefused, act.Error);
            var login = await svc.LoginWithAccountAsync("li", "pw");
            Assert.Equal(AccountLoginResult.BadLogin, login.Kind);
            Assert.Equal(StubServer.LoginRefused, login.Error);
            Assert.False(svc.IsActivated || svc.HasAccount);

            // Tiers from the server grant nothing without a licence, and the guard says no.
            FeaturePermissions.Attach(new PeltarenHttpClient());
            // The refresh itself succeeds; the missing licence is what keeps the feature shut.
            Assert.True(await FeaturePermissions.RefreshAsync());
            Assert.False(FeaturePermissions.IsAllowed("LORVITOR_LIBRARY"));
            FeaturePermissions.ResetForTest();
            // ExpiryGuard is non-public and reached by name, so renaming the type or its static
            // Allow breaks this test at run time, not at compile time.
            var allow = typeof(FeaturePermissions).Assembly.GetType("Peltaren.Services.ExpiryGuard").GetMethod("Allow", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.False((bool)allow.Invoke(null, null));
        }

        [Fact]
        public async Task WithoutALicenceVerifyRevokesAndLogoutLeavesNothing()
        {
            var svc = new LicenseService(new PeltarenHttpClient());
            // With nothing activated, verification reports Revoked, and logging out still leaves
            // neither licence nor account.
            Assert.Equal(LicenseService.VerifyOutcome.Revoked, await svc.VerifyWithOutcomeAsync());
            await svc.LogoutAccountAsync();
            Assert.False(svc.IsActivated || svc.HasAccount);
        }
    }
}
