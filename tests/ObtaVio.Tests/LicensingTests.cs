/*
 * Tests for the licence client. With an empty local data folder there is no identity and no lease.
 * A cache file whose signature does not verify gives an identity but no current lease. Signing in
 * against a local Python server is refused with an InvalidOperationException. Both tests are in
 * the Host collection, which xUnit runs one test at a time, so the process-wide XDG_DATA_HOME
 * variable they set is not changed under them by other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using ObtaVio.Licensing;
using Xunit;

namespace ObtaVio.Tests;

[Collection("Host")]
public class LicensingTests
{
    /// <summary>
    /// Takes the folder of this source file and goes two levels up, giving the root from which the
    /// server script path is built.
    /// </summary>
    static string Root([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));

    /// <summary>Points the add-in's local data folder at a fresh temporary one.</summary>
    static string LocalData()
    {
        // A new GUID per call keeps each test's folder distinct. The returned path is the ObtaVio
        // subfolder under that root, where the cache file is written.
        var folder = Path.Combine(Path.GetTempPath(), "obtavio-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return Path.Combine(folder, "ObtaVio");
    }

    [Fact]
    public void NoLeaseWithoutCacheAndNoneFromAnUnverifiedCache()
    {
        var folder = LocalData();
        var client = new LicenseClient(LicenseConfiguration.Load());
        Assert.Null(client.Current);
        Assert.False(client.HasIdentity);
        var lease = new Lease { Email = "a@example.com", Plan = "Paid", EntitlementExpiresUtc = DateTimeOffset.UtcNow.AddDays(30), ExpiresUtc = DateTimeOffset.UtcNow.AddDays(1) };
        // The payload is the lease JSON in Base64. The cache is written after the client was
        // built, and HasIdentity turning true shows the client reads the file on access rather
        // than at construction.
        var signed = new SignedLease { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(lease))), Signature = Convert.ToBase64String(new byte[256]) };
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "license.json"), JsonSerializer.Serialize(new LicenseCache { Email = lease.Email, SessionToken = "t", Lease = signed }));
        Assert.True(client.HasIdentity);
        Assert.Null(client.Current);
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        // The public key of a freshly generated 2048-bit RSA key also rejects the signature, and
        // Verify returns null rather than throwing.
        Assert.Null(LicenseSignature.Verify(signed, rsa.ToXmlString(false)));
    }

    [Fact]
    public void SignInIsRefusedByTheServerStandIn()
    {
        LocalData();
        var configuration = LicenseConfiguration.Load();
        var uri = new Uri(configuration.Server);
        Assert.True(uri.IsLoopback);
        using var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root(), "stubs", "licence-server", "server.py")) { RedirectStandardOutput = true });
        try
        {
            // Reading the server's first output line before signing in makes the client connect
            // only after the process has written that line.
            server.StandardOutput.ReadLine();
            var client = new LicenseClient(configuration);
            // SignIn returns a task, and Wait wraps its failure in an AggregateException, so the
            // server's refusal is the inner exception.
            var error = Assert.Throws<AggregateException>(() => client.SignIn("a@example.com", "123456").Wait()).InnerException;
            Assert.IsType<InvalidOperationException>(error);
            Assert.StartsWith("This licence server is a stand-in", error.Message);
            Assert.Null(client.Current);
        }
        finally { server.Kill(); }
    }
}
