// Stand-in for the PardakhtNovin (Intek) PC-POS library (a card terminal), for running Kiosk Bridge without one.
using System.Globalization;
using System.Text;
using PcPosStandIn;

namespace Intek.PcPosLibrary;

public class PCPOS
{
    public enum cnType { Lan }

    public cnType ConnectionType { get; set; }
    public string? Ip { get; set; }
    public int Port { get; set; }
    public string? Amount { get; set; }
    public string? TerminalID { get; set; }
    public PosResponse Response { get; } = new();

    public event Action<string>? GetResponse;

    // Answers as the terminal would, in tag + 3-digit length + value fields.
    public void send_transaction()
    {
        if (!Terminal.IsIp(Ip) || Port is <= 0 or > 65535)
            throw new InvalidOperationException($"Cannot connect to terminal at {Ip}:{Port}");
        var raw = Field("RS", Terminal.Code("PARDAKHTNOVIN_RESPONSE_CODE", Amount)) + Field("RN", Terminal.NewRrn())
                  + Field("PN", Terminal.MaskedCard()) + Field("AM", Amount ?? "")
                  + (string.IsNullOrEmpty(TerminalID) ? "" : Field("TI", TerminalID));
        Terminal.Later(300, () => GetResponse?.Invoke(raw));
    }

    static string Field(string tag, string value) => $"{tag}{value.Length:D3}{value}";
}

public class PosResponse
{
    // Splits a raw response into "TAG=value" lines.
    public string GetParsedResp(string raw)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < raw.Length;)
        {
            if (i + 5 > raw.Length || !int.TryParse(raw.AsSpan(i + 2, 3), NumberStyles.None, null, out var len) || i + 5 + len > raw.Length)
                throw new FormatException($"Malformed response at {i}: {raw}");
            sb.Append(raw, i, 2).Append('=').Append(raw, i + 5, len).Append('\n');
            i += 5 + len;
        }
        return sb.ToString();
    }
}
