/// <summary>
/// Pins what the Formats helpers return for edge inputs: extracted links, Windows file names, byte
/// sizes and remaining times.
/// </summary>
public class FormatsTests
{
    /// <summary>
    /// Repeats keep their first place, ftp and mailto links drop out, and the https link with user@
    /// in it is rejected too.
    /// </summary>
    [Fact]
    public void UrlsKeepDistinctWebLinksOnly() =>
        Assert.Equal(["https://a.example/x", "http://b.example/"],
            Formats.Urls("  https://a.example/x\thttps://a.example/x ftp://c.example/ https://user@d.example/ mailto:x@y.z http://b.example/ junk "));

    /// <summary>
    /// Reserved characters and control characters become underscores, trailing dots and spaces go,
    /// and a device name gets a leading underscore even with an extension.
    /// </summary>
    [Theory]
    [InlineData("a<b>:c\"d/e\\f|g?h*i\u0001", "a_b__c_d_e_f_g_h_i_")]
    [InlineData("  name...  ", "name")]
    [InlineData("...", "Download")]
    [InlineData("con.mp4", "_con.mp4")]
    [InlineData("COM1", "_COM1")]
    [InlineData("COM10.mp4", "COM10.mp4")]
    public void SafeNameMakesWindowsNames(string name, string expected) => Assert.Equal(expected, Formats.SafeName(name));

    [Fact]
    public void SafeNameCutsAt150() => Assert.Equal(new string('x', 150), Formats.SafeName(new string('x', 200)));

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L << 40, "5 TB")]
    [InlineData(3L << 50, "3072 TB")]
    public void BytesScaleUpToTerabytes(long value, string expected) => Assert.Equal(expected, Formats.Bytes(value));

    [Theory]
    [InlineData(3661, "01:01:01")]
    [InlineData(-5, "00:00:00")]
    [InlineData(double.NaN, "—")]
    [InlineData(double.PositiveInfinity, "—")]
    public void EtaShowsFiniteTimes(double seconds, string expected) => Assert.Equal(expected, Formats.Eta(seconds));
}
