using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LicenseServer;
using PstViewer.Models;
using PstViewer.Services;
using Xunit;

namespace PstViewer.Tests.Licence
{
    /// <summary>
    /// The licence and settings files sit under LocalApplicationData, which .NET takes from XDG_DATA_HOME on
    /// Linux; the tests point it (and PSTVIEWER_LICENSE_SERVER) at scratch values, so they run alone.
    /// </summary>
    [CollectionDefinition(nameof(UserProfileCollection), DisableParallelization = true)]
    public sealed class UserProfileCollection { }

    [Collection(nameof(UserProfileCollection))]
    public sealed class LicenceTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        /// <summary>
        /// Field initializers run before the constructor changes the variables, so these hold the
        /// earlier values for Dispose to put back.
        /// </summary>
        private readonly string _previousData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _previousServer = Environment.GetEnvironmentVariable(LicenseService.ServerEnvironmentVariable);
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        private readonly StandInLicenseServer _server;

        public LicenceTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);
            _server = new StandInLicenseServer(FreeLoopbackPort());
            // The queue is concurrent so the server's handler can add to it while the test reads
            // it.
            _server.RequestHandled += _requests.Enqueue;
            _server.Start();
            Environment.SetEnvironmentVariable(LicenseService.ServerEnvironmentVariable, _server.BaseAddress.ToString());
            Assert.StartsWith(_temp.Path, LicenseService.StorePath);   // never the real profile
        }

        public void Dispose()
        {
            _server.Dispose();
            Environment.SetEnvironmentVariable(LicenseService.ServerEnvironmentVariable, _previousServer);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousData);
            _temp.Dispose();
        }

        [Fact]
        public async Task KeySentToTheStandInServer_IsRefused_AndTheProgramStaysUnlicensed()
        {
            var state = new LicenseStateService();
            int changes = 0;
            // Counts StateChanged events; a refused activation must raise none.
            state.StateChanged += (_, _) => changes++;
            Assert.True(state.IsEnforcementEnabled);

            var result = await state.ActivateAsync("PSTV-0000-1111-2222");

            Assert.False(result.Success);
            Assert.Null(result.Activation);
            Assert.Contains("refused", result.Message);
            Assert.Contains(_requests, r => r.StartsWith("POST /activate product=free-pst-viewer"));
            Assert.False(state.IsActivated);
            Assert.False(state.CanUsePaidFeatures);
            Assert.Null(state.Activation);
            Assert.Equal(0, changes);
            Assert.False(File.Exists(LicenseService.StorePath));
            // A fresh state service that reads the store finds nothing that unlocks paid features.
            Assert.False(new LicenseStateService().CanUsePaidFeatures);
        }

        [Fact]
        public async Task StoredActivation_TheServerRefuses_IsRemovedAtValidation()
        {
            // Writes a stored activation straight to the store, with no server call.
            LicenseService.SaveStoredActivation(new StoredLicenseActivation { LicenseKey = "PSTV-FAKE", Status = "active" });
            var state = new LicenseStateService();
            Assert.False(state.IsActivated);           // a stored file alone never activates

            // Validation asks the server, and its refusal must both clear the activation and
            // delete the stored file.
            await state.ValidateStoredActivationAsync();

            Assert.Contains(_requests, r => r.StartsWith("POST /validate"));
            Assert.False(state.CanUsePaidFeatures);
            Assert.Null(state.Activation);
            Assert.False(File.Exists(LicenseService.StorePath));
        }

        private static int FreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
