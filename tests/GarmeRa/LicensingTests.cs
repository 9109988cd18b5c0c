/*
 * Checks GarmeRa's LicenseStatus against a freshly made certificate that has no licence stage. The
 * constructor points the static certificate paths into a new temporary folder, and Dispose resets
 * them to the relative defaults before deleting the folder. Because the paths are static, every
 * later user of Licensing sees them reset. MakeCertificate writes both the .crt and the
 * password-protected .pfx to whatever paths are current.
 */
using GarmeRa;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests.GarmeRa;

// A throwaway certificate with no licence stage, in a temporary folder the library's certificate paths point to.
public class LicensingTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "garmera-" + Guid.NewGuid().ToString("N"));
    readonly Licensing lic = new Licensing("DalviVia");

    public LicensingTests()
    {
        Directory.CreateDirectory(dir);
        Licensing.crtCertificate = Path.Combine(dir, "certificate.crt");
        Licensing.pfxCertificate = Path.Combine(dir, "certificate.pfx");
    }

    public void Dispose()
    {
        Licensing.crtCertificate = "certificate.crt";
        Licensing.pfxCertificate = "certificate.pfx";
        Directory.Delete(dir, true);
    }

    // Also used by other parts' tests (tests/NetSettings), with the program's own Licensing object.
    internal static void MakeCertificate(Licensing lic)
    {
        // A new 2048-bit RSA key pair from BouncyCastle, unique to each call.
        var gen = GeneratorUtilities.GetKeyPairGenerator("RSA");
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keys = gen.GenerateKeyPair();
        var cert = lic.GenerateData(keys, 1, "", "test@example.invalid", "DalviVia");
        lic.SaveCrt(Licensing.crtCertificate, cert);
        var store = new Pkcs12StoreBuilder().Build();
        // The .pfx holds the private key and the certificate under the alias "DalviVia".
        store.SetKeyEntry("DalviVia", new AsymmetricKeyEntry(keys.Private), [new X509CertificateEntry(cert)]);
        using var f = File.Create(Licensing.pfxCertificate);
        store.Save(f, lic.textd.ToCharArray(), new SecureRandom()); // the password the library derives
    }

    [Fact]
    public void LicenseStatusWithoutStageIsMinus3AndThrowsWithoutCertificate()
    {
        // The folder is still empty here, so LicenseStatus throws.
        Assert.ThrowsAny<Exception>(() => Licensing.LicenseStatus());
        MakeCertificate(lic);
        // With the certificate present but no licence stage, the status is -3.
        Assert.Equal(-3, Licensing.LicenseStatus());
    }
}
