/*
 * Exercises the licence helpers: building and parsing entry file names, cleaning keys, ids and
 * versions, writing and removing flag files, reading driver metadata, deriving the key from a file
 * name and a MAC address, and reading the controller's firmware version.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SOLNOTEC.License;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void Entry_names_parse_back_into_their_parts()
    {
        string bundle = SOLNOTECLicensePaths.cBundles[0];
        // Traced: the key " ab12-cd " comes back trimmed and upper-cased as AB12-CD, the id u-1
        // loses its dash, and the version v1.2 loses its v.
        SkuKey entry = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SkuA", " ab12-cd ", "u-1", "v1.2", bundle));

        Assert.True(entry.isEntry);
        Assert.Equal(("AB12-CD", "SkuA", "u1", "1.2", bundle), (entry.key, entry.sku, entry.id, entry.version, entry.bundle));
        // Parts go key~sku~id~version; an absent id still leaves its empty slot, while an absent
        // bundle adds nothing at the end.
        Assert.Equal("ABC~SkuA~~1.2", SOLNOTECLicenseFiles.entryName("SkuA", "abc", version: "1.2"));
        Assert.Equal("SkuA", SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SkuA", "ab", bundle: "unknown")).sku);
        Assert.Equal(bundle, SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku(bundle)));
    }

    [Fact]
    public void Missing_and_invalid_keys_get_their_markers_and_are_never_free()
    {
        // A null key parses back as empty, while a malformed key such as G1 is stored as the same
        // marker that a 65-character key gets, which differs from the empty key's.
        SkuKey missing = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SkuA", null));
        SkuKey invalid = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("SkuA", "G1"));
        SkuKey free = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("SkuA"));

        Assert.Equal(string.Empty, missing.key);
        Assert.Equal(SOLNOTECLicenseFiles.fileKey(new string('A', 65)), invalid.key);
        Assert.NotEqual(SOLNOTECLicenseFiles.fileKey(""), invalid.key);
        Assert.False(SOLNOTECLicenseFiles.isFree(missing) || SOLNOTECLicenseFiles.isFree(invalid));
        Assert.True(SOLNOTECLicenseFiles.isFree(free));
        Assert.False(SOLNOTECLicenseFiles.parse("a~b~c~d~e~f").isEntry);
    }

    [Fact]
    public void Id_and_version_keep_only_their_characters_up_to_their_length()
    {
        // Ids keep only letters and digits, case unchanged, up to 32 characters; versions keep
        // only digits and dots, up to 16, so " v1.2-rc3 " gives 1.23.
        Assert.Equal("ab12CD", SOLNOTECLicenseFiles.fileId(" ab-12_CD "));
        Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('x', 40)).Length);
        Assert.Equal("1.23", SOLNOTECLicenseFiles.fileVersion(" v1.2-rc3 "));
        Assert.Equal(16, SOLNOTECLicenseFiles.fileVersion(new string('1', 20)).Length);
    }

    [Fact]
    public void A_flag_is_written_found_and_deleted()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Exception error = null;
        // onException is static, so this hook stays set after the test; error stays null only if
        // writing twice and deleting twice all pass without an exception.
        SOLNOTECLicenseFiles.onException = (text, ex) => error = ex;

        SOLNOTECLicenseFiles.writeFlag(folder, "SkuA");
        SOLNOTECLicenseFiles.writeFlag(folder, "SkuA");
        Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "SkuA"));
        SOLNOTECLicenseFiles.delete(folder, "SkuA");
        SOLNOTECLicenseFiles.delete(folder, "SkuA");
        Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "SkuA"));
        Assert.Null(error);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Driver_metadata_comes_from_the_embedded_description()
    {
        // The test assembly is expected to carry the description (version 1.4.2, licence
        // required); the library's own assembly gives an empty version and a null answer.
        Assert.Equal("1.4.2", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
        Assert.True(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
        Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECLicenseFiles).Assembly));
        Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(SOLNOTECLicenseFiles).Assembly));
    }

    [Fact]
    public void The_key_has_seven_groups_of_four_hex_digits_and_depends_on_the_mac()
    {
        string key = SOLNOTECLicenseKey.getKey("Driver.dll", "00:11:22:33:44:55");

        // Seven dash-separated groups of four uppercase hex digits; changing only the last MAC
        // digit changes the key, the file name's case does not, and a null MAC gives an empty key.
        Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){6}$"), key);
        Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("Driver.dll", "00:11:22:33:44:56"));
        Assert.Equal(key, SOLNOTECLicenseKey.getKey("driver.DLL", "00:11:22:33:44:55"));
        Assert.Equal(string.Empty, SOLNOTECLicenseKey.getKey("Driver.dll", null));
    }

    [Fact]
    public void The_firmware_version_is_read_from_a_known_model_only()
    {
        // The console stub answers with CRESTRON_CONSOLE_REPLY, so this variable plays the
        // controller's reply; XYZ is no known model, so no version is read and the call passing
        // true is expected to answer true.
        Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_REPLY", "XYZ 2.0009.00084");
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 0, true));

        Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_REPLY", "CP4 2.0009.00084");
        Assert.Equal("2.0009.00084", SOLNOTECHomeVersion.version());
        // Parts compare as numbers: 0009 is 9, so 2.9 is met but 2.10 is not, and major 2 is above
        // 1.99.
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 9));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 10));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 99));
    }
}
