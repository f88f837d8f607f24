/*
 * Host-driven tests of the start commands. SBARVERSION reports the loaded assembly's path, and
 * SBARLICENSE without a graphical session points the user to sign in. LicenseGate stops commands
 * when the data folder holds no lease.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using ObtaVio.AutoCAD;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class StartJobTests
{
    [Fact]
    public void VersionAndLicenceMessagesPrint()
    {
        Host.Open();
        var version = Host.Run("SBARVERSION");
        Assert.Contains("OBTAVIO 2D ", version);
        Assert.Contains("Loaded DLL: " + typeof(Commands).Assembly.Location, version);
        Assert.Contains("Run SBARLICENSE in graphical AutoCAD to sign in.", Host.Run("SBARLICENSE"));
    }

    [Fact]
    public void TheGateRefusesEveryCommandWithoutALease()
    {
        // A new, empty data folder holds no cached lease, so Require throws
        // OperationCanceledException.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "obtavio-" + Guid.NewGuid().ToString("N")));
        Host.Open();
        Assert.Equal("Open SBARLICENSE to start your 30-day trial or sign in.", Assert.Throws<OperationCanceledException>(() => LicenseGate.Require()).Message);
        // The command itself ends at the gate and writes nothing.
        Application.DocumentManager.MdiActiveDocument.Execute("SBAR", () => new Commands().Single());
        Assert.Empty(Host.Bars());
    }
}
