/*
 * Runs a shell script once to build a SoftHSM2 token, points the native module at the script's
 * config through libc setenv, and loads that module through Pkcs11TokenService into one library
 * shared by all tests. Identities are read straight from the token by CKA_ID. They are then used
 * to sign PDFs, to check PIN errors, and to drive the PIN pad of a headless MainWindow. The last
 * test copies the SoftHSM2 module under other names to probe the macOS module locator.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldaLor.App;
using GaldaLor.Core.Signing;
using GaldaLor.Platform.Mac;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Xunit;

namespace GaldaLor.Tests;

/// <summary>Card signing through the core's PKCS#11 classes, on a SoftHSM2 token that stubs/softhsm-token.sh makes.</summary>
public class Pkcs11Tests
{
    /// <summary>
    /// Fixed path of the SoftHSM2 module; the locator test also copies this file.
    /// </summary>
    private const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    private const string Pin = "123456";
    /// <summary>
    /// The static initializer makes the token and sets its config before any test uses Library.
    /// </summary>
    private static readonly IPkcs11Library Library = MakeToken();

    /// <summary>
    /// On Unix, Environment.SetEnvironmentVariable changes only the runtime's own copy of the
    /// environment, so setenv is imported to reach the native one.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    private static IPkcs11Library MakeToken()
    {
        // Climbs four folders up from the build output to the repository's stubs folder.
        var script = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "softhsm-token.sh");
        // The script gets a fresh temp folder and the PIN, and its standard output is captured
        // because the trimmed output is used as the config path.
        var info = new ProcessStartInfo("bash") { ArgumentList = { script, Directory.CreateTempSubdirectory().FullName, Pin }, RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        var conf = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        // A failing script throws inside the static initializer, so every test in the class fails.
        Assert.Equal(0, process.ExitCode);
        // The module reads SOFTHSM2_CONF from the native environment when it initialises.
        setenv("SOFTHSM2_CONF", conf, 1);
        return Pkcs11TokenService.GetOrLoadLibrary(Module);
    }

    /// <summary>The card identity whose certificate has <paramref name="ckaId"/>, as the token lists it.</summary>
    private static Pkcs11SigningIdentity Identity(byte ckaId)
    {
        var slot = Library.GetSlotList(SlotsType.WithTokenPresent).First();
        // A read-only session without login is enough to find and read the certificate.
        using var session = slot.OpenSession(SessionType.ReadOnly);
        var factory = Pkcs11TokenService.Factories.ObjectAttributeFactory;
        // Single() requires exactly one certificate with this CKA_ID on the token.
        var cert = session.FindAllObjects(new List<IObjectAttribute>
        {
            factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), factory.Create(CKA.CKA_ID, new[] { ckaId }),
        }).Single();
        var der = session.GetAttributeValue(cert, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
        var token = slot.GetTokenInfo();
        // The label is trimmed because PKCS#11 pads token labels with spaces to a fixed width.
        return new Pkcs11SigningIdentity(Module, slot.SlotId, token.SerialNumber, token.Label.Trim(), new[] { ckaId }, new X509Certificate2(der));
    }

    [Theory]
    [InlineData(0x01)]
    [InlineData(0x02)]
    public void CardKey_SignsAPdfThatVerifiesWithTheCardCertificate(byte ckaId)
    {
        var identity = Identity(ckaId);
        var signed = new PdfSigningService().SignBytes(TestPdf.Make(), identity, Pin, new SignOptions { Reason = "Kartla" });

        Assert.True(TestPdf.Verifies(signed, "Imza1"));
        var signer = TestPdf.Cms(TestPdf.SignatureDictionary(signed, "Imza1")).GetCertificates().EnumerateMatches(null).First();
        Assert.Equal(identity.Certificate.RawData, signer.GetEncoded());

        // After signing, a separate logged-in session checks that the key stays on the card:
        // CKA_SENSITIVE is true and CKA_VALUE cannot be read.
        using var session = Library.GetSlotList(SlotsType.WithTokenPresent).First().OpenSession(SessionType.ReadOnly);
        session.Login(CKU.CKU_USER, Pin);
        var factory = Pkcs11TokenService.Factories.ObjectAttributeFactory;
        var key = session.FindAllObjects(new List<IObjectAttribute>
        {
            factory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), factory.Create(CKA.CKA_ID, new[] { ckaId }),
        }).Single();
        var attributes = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_SENSITIVE, CKA.CKA_VALUE });
        Assert.True(attributes[0].GetValueAsBool());
        Assert.True(attributes[1].CannotBeRead);
        session.Logout();
    }

    [Fact]
    public void Pins_RightIsAccepted_WrongIsIncorrect_EmptyIsRefusedBeforeAnySession()
    {
        var identity = Identity(0x01);
        // The right PIN must return without throwing.
        identity.VerifyPin(Pin);

        var wrong = Assert.Throws<SmartCardPinException>(() => identity.VerifyPin("000000"));
        // A wrong PIN is reported as incorrect but not as locked.
        Assert.True(wrong.Incorrect);
        Assert.False(wrong.Locked);
        // SignBytes reports a wrong PIN with the same exception type.
        var wrongWhileSigning = Assert.Throws<SmartCardPinException>(
            () => new PdfSigningService().SignBytes(TestPdf.Make(), identity, "999999", new SignOptions()));
        Assert.True(wrongWhileSigning.Incorrect);

        // The module path points nowhere and the PIN is empty, so this passes only if the empty
        // PIN is refused with InvalidOperationException before the module is used.
        var offCard = new Pkcs11SigningIdentity("/yok/modul.so", 0, "", "", null, identity.Certificate);
        Assert.Throws<InvalidOperationException>(() => offCard.CreateSignature("SHA-256", ""));
    }

    [AvaloniaFact]
    public async Task StatusWindowSigning_RemembersThePinOnlyAfterTheCardAcceptedIt()
    {
        var identity = Identity(0x01);
        var window = new MainWindow();
        window.Show();
        // SignWithPinRetryAsync is non-public, so it is reached by reflection and called with the
        // identity and a callback that signs with the PIN it is given.
        var signWithPinRetry = typeof(MainWindow).GetMethod("SignWithPinRetryAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        async Task Sign(string typed)
        {
            // The callback signs on the thread pool, which leaves the UI loop that TestApp pumps
            // free to show and handle the PIN pad.
            var signing = (Task<bool>)signWithPinRetry.Invoke(window, new object[] { identity, new Func<string?, Task>(pin =>
                Task.Run(() => new PdfSigningService().SignBytes(TestPdf.Make(), identity, pin, new SignOptions()))) })!;
            var pad = await TestApp.WaitForWindow<PinPromptWindow>();
            // Each digit is clicked on the pad button whose content or Tag is that digit.
            foreach (var digit in typed) TestApp.Click(pad.Button(digit.ToString()));
            TestApp.Click(pad.FindControl<Button>("OkButton")!);
            await TestApp.Pump(signing);
        }
        // Starts with no stored PIN, so HasPin below reflects only this test.
        PinStore.Clear();

        // A rejected PIN must leave nothing stored, while an accepted one must be stored.
        await Assert.ThrowsAsync<SmartCardPinException>(() => Sign("999999"));
        Assert.False(PinStore.HasPin);
        await Sign(Pin);
        Assert.Equal(Pin, PinStore.TryLoad());
        PinStore.Clear();
        window.Close();
    }

    [Fact]
    public void ModuleLocator_ChoosesTheCandidateThatSeesTheCard_AndTheCardListStaysGatedOnPcSc()
    {
        // Two copies of the SoftHSM2 module under these names give the locator two real modules to
        // probe in order.
        var first = Path.Combine(AppContext.BaseDirectory, "libakisp11.dylib");
        var second = Path.Combine(AppContext.BaseDirectory, "libaetpkss1.dylib");
        File.Copy(Module, first, true);
        File.Copy(Module, second, true);
        // Clears IMZAMASA_PKCS11 so that an earlier value cannot affect the assertions below.
        Environment.SetEnvironmentVariable("IMZAMASA_PKCS11", null);
        try
        {
            var probed = new List<string>();
            // The probe records each candidate and accepts only the second, so the locator must
            // try the first, move on, and set the variable to the second.
            new MacPkcs11ModuleLocator().Apply(null, module => { probed.Add(module); return module == second; });

            Assert.Equal(new[] { first, second }, probed);
            Assert.Equal(second, Environment.GetEnvironmentVariable("IMZAMASA_PKCS11"));
            // PC/SC is Windows/macOS only, so here no card is listed even with a module chosen.
            Assert.Empty(Pkcs11TokenService.GetIdentities());
        }
        finally
        {
            // Resets the variable and deletes the copies even when an assertion fails.
            Environment.SetEnvironmentVariable("IMZAMASA_PKCS11", null);
            File.Delete(first);
            File.Delete(second);
        }
    }
}
