// Stand-in for the card terminal behind both PC-POS libraries: decides a sale's outcome from the environment.
using System.Net;
using System.Net.Sockets;

namespace PcPosStandIn;

internal static class Terminal
{
    public static bool IsIp(string? ip) =>
        IPAddress.TryParse(ip, out var a) && (a.AddressFamily == AddressFamily.InterNetworkV6 || ip!.Split('.').Length == 4);

    // Response code for one sale: the named variable if set, else approved; "13" (invalid amount) for a bad amount.
    public static string Code(string envName, string? amount)
    {
        if (!long.TryParse(amount, out var a) || a <= 0) return "13";
        var c = Environment.GetEnvironmentVariable(envName);
        return string.IsNullOrWhiteSpace(c) ? "00" : c.Trim();
    }

    public static string NewRrn() => Random.Shared.NextInt64(100_000_000_000, 1_000_000_000_000).ToString();

    public static string MaskedCard()
    {
        var pan = new string((Environment.GetEnvironmentVariable("PCPOS_CARD_NUMBER") ?? "6037991234567890").Where(char.IsAsciiDigit).ToArray());
        return pan.Length > 10 ? pan[..6] + new string('*', pan.Length - 10) + pan[^4..] : pan;
    }

    public static void Later(int ms, Action a) => Task.Run(async () => { await Task.Delay(ms); a(); });
}
