/*
 * Unit tests that call bridge code directly, with no running service: the PSP catalog's lookups
 * and normalisation, the mapping of terminal response codes to bridge error codes, where
 * ConfigStore puts a bare file name, Persian number words and voice-pack part names, and the
 * raster rows EscPosBuilder.PersianLine produces.
 */
using Xunit;

namespace Kiosk.Bridge.Tests;

public class RuleTests
{
    [Fact]
    public void Catalog_accepts_any_case_returns_canonical_names_and_keeps_models_to_their_provider()
    {
        // The defaults of a new PspConfig must themselves pass the catalog checks.
        var defaults = new PspConfig();
        Assert.True(PspCatalog.IsValidProvider(defaults.Provider));
        Assert.True(PspCatalog.IsValidModel(defaults.Provider, defaults.DeviceModel));
        Assert.True(PspCatalog.IsValidConn(defaults.ConnectionType));

        Assert.Equal("PardakhtNovin", PspCatalog.NormalizeProvider(" pardakhtnovin"));
        // Models are checked per provider: PAX-D210 is valid under SamanKish, while PAX-Q80 is
        // not.
        Assert.Equal("PAX-D210", PspCatalog.NormalizeModel("SamanKish", "pax-d210"));
        Assert.Equal("RS232", PspCatalog.NormalizeConn("rs232"));

        Assert.False(PspCatalog.IsValidProvider("Unknown"));
        Assert.False(PspCatalog.IsValidModel("SamanKish", "PAX-Q80"));
        Assert.False(PspCatalog.IsValidConn("WIFI"));
        Assert.False(PspCatalog.IsValidProvider(null));
    }

    [Theory]
    [InlineData("51", BridgeErrorCodes.InsufficientFunds)]
    [InlineData("55", BridgeErrorCodes.IncorrectPin)]
    [InlineData("54", BridgeErrorCodes.CardExpired)]
    [InlineData("17", BridgeErrorCodes.Cancelled)]
    [InlineData("58", BridgeErrorCodes.TerminalNotAllowed)]
    [InlineData("61", BridgeErrorCodes.AmountLimitExceeded)]
    [InlineData("14", BridgeErrorCodes.InvalidCard)]
    [InlineData("12", BridgeErrorCodes.InvalidTransaction)]
    [InlineData("91", BridgeErrorCodes.CommunicationError)]
    [InlineData(" 00 ", BridgeErrorCodes.None)]
    public void Mapper_maps_iso_response_codes(string rs, string expected)
    {
        // Each case checks the mapped code, that RsCode is the trimmed input (" 00 " becomes "00"
        // and maps to None), and that a message is filled.
        var error = PspErrorMapper.Map("SamanKish", rs, "RS=" + rs);
        Assert.Equal(expected, error.Code);
        Assert.Equal(rs.Trim(), error.RsCode);
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
    }

    [Fact]
    public void Mapper_keeps_the_clients_error_when_there_is_no_known_code()
    {
        // With no response code, the client's own text is kept, prefixed with the provider name,
        // and RsCode stays null.
        var noCode = PspErrorMapper.Map("Sepehr", null, "Connection refused");
        Assert.Equal((BridgeErrorCodes.Unknown, "Sepehr: Connection refused", null), (noCode.Code, noCode.Message, noCode.RsCode));

        var unknown = PspErrorMapper.Map("Sepehr", "99", "RS=99");
        Assert.Equal((BridgeErrorCodes.Unknown, "99"), (unknown.Code, unknown.RsCode));
        Assert.Contains("99", unknown.Message);
    }

    [Fact]
    public void Config_store_given_a_bare_file_name_writes_it_in_the_working_folder()
    {
        var cwd = Environment.CurrentDirectory;
        // The current directory is process-wide, so the test moves into a new temp folder and the
        // finally block restores it for the tests that follow.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("config").FullName;
        try
        {
            // Constructing the store is enough to create the file.
            new ConfigStore("config.json");
            Assert.True(File.Exists("config.json"));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    [Theory]
    [InlineData(0, "صفر")]
    [InlineData(7, "هفت")]
    [InlineData(15, "پانزده")]
    [InlineData(40, "چهل")]
    [InlineData(125, "صد و بیست و پنج")]
    [InlineData(508, "پانصد و هشت")]
    [InlineData(1000, "هزار")]
    [InlineData(2025, "دو هزار و بیست و پنج")]
    [InlineData(1_000_001, "یک میلیون و یک")]
    [InlineData(-3, "منفی سه")]
    public void Persian_words(int number, string words) => Assert.Equal(words, PersianNumberHelper.ToWords(number));

    [Fact]
    public void Spoken_parts_name_the_voice_pack_files_in_order()
    {
        // Parts gives the file names the file engine plays: 125 becomes 100, and, 20, and, 5, and
        // in 3019 the thousands come as 3 followed by 1000.
        Assert.Equal(new[] { "100", "and", "20", "and", "5" }, PersianNumberHelper.Parts(125));
        Assert.Equal(new[] { "3", "1000", "and", "19" }, PersianNumberHelper.Parts(3019));
    }

    /// <summary>The raster rows (GS v 0) that PersianLine prints, one byte array per row.</summary>
    static byte[][] RasterRows(string text)
    {
        var bytes = new EscPosBuilder().AlignLeft().PersianLine(text, width: 512, fontSize: 48).ToArray();
        // Skips the three command bytes and the byte after them; the next four bytes are width and
        // height, each low byte first, so 0x40 0x00 reads as 64, and each row is width bytes long.
        var at = bytes.AsSpan().IndexOf("\x1Dv0"u8) + 4;
        int width = bytes[at] + 256 * bytes[at + 1], height = bytes[at + 2] + 256 * bytes[at + 3];
        return Enumerable.Range(0, height).Select(y => bytes.AsSpan(at + 4 + y * width, width).ToArray()).ToArray();
    }

    [Fact]
    public void Persian_line_keeps_digits_left_to_right_at_the_start_of_the_right_to_left_line()
    {
        // Left-aligned, "شماره 1234" reads right to left, so its left edge is the number's first digit.
        var one = RasterRows("1");
        // inked is the largest index of a non-zero byte over all rows of "1", the right end of
        // that digit's ink; the bytes before it must match for the whole phrase, so the number's
        // first digit sits at the left edge.
        var inked = one.Max(row => Array.FindLastIndex(row, b => b != 0));
        Assert.True(inked > 0);
        Assert.Equal(one.Select(r => r[..inked]), RasterRows("شماره 1234").Select(r => r[..inked]));
    }
}
