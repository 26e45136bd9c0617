using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyrerix.Services;

/// <summary>
/// SIA DC-09 transport: the telegram envelope that carries the SIA text parsed by
/// <see cref="SiaParser"/>. The body is a line feed, four CRC hex, four length hex, then
/// <c>"TOKEN"seq L1#ACCT[data]</c>, closed by a carriage return. When encrypted the data is AES.
/// </summary>
public sealed record Dc09Frame(string Token, bool Encrypted, string Sequence, string Receiver, string Line,
    string Account, string Data, string Raw, string Cipher = "");

/// <summary>
/// Result of a successful decrypt: the frame with its plaintext data restored, the UTC stamp found
/// in the plaintext, and the key bytes that worked, for the encrypted acknowledge.
/// </summary>
public sealed record Dc09Opened(Dc09Frame Frame, DateTime Timestamp, byte[] Key);

public static class SiaDc09
{
    public const string TokenSia = "SIA-DCS";
    public const string TokenCid = "ADM-CID";  // Contact ID carried inside a DC-09 frame
    public const string TokenNull = "NULL";     // supervision / link test

    private const RegexOptions Options = RegexOptions.Compiled | RegexOptions.CultureInvariant;
    private const string TimestampFormat = "HH':'mm':'ss','MM'-'dd'-'yyyy";
    private const string PadAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    private static readonly Regex FramePattern = new(
        "^(?<crc>[0-9A-Fa-f]{4})(?<len>[0-9A-Fa-f]{4})\"(?<enc>\\*?)(?<token>[A-Za-z0-9-]{1,16})\"(?<seq>\\d{4})" +
        "(?<rcvr>R[0-9A-Fa-f]{1,6})?(?<line>L[0-9A-Fa-f]{1,6})(?:#(?<acct>[0-9A-Za-z]{1,16}))?\\[(?<rest>.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    // DC-09 wraps the SIA text, dropping the brackets: [#account|]event[zone/variables]. Some panels
    // fold the account in as a #account prefix instead: [|#account|]event...
    private static readonly Regex SiaDataPattern = new(
        "^(?:#(?<acct>[0-9A-Za-z]{1,16}))?\\|?[NO]?(?:(?<mod>[a-z]{2})(?<val>[^/A-Za-z\\^\\]]*)/?)*(?<code>[A-Z]{2})(?<zone>\\d{0,9})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Contact ID inside DC-09: [#account|]Q ZZZ GG CCC. The #account|] prefix is the account
    // envelope on open panels; commands carry an E qualifier (E602 CCC).
    private static readonly Regex CidDataPattern = new(
        "^(?:#(?<acct>[0-9A-Za-z]{1,16}))?\\|?(?<q>[136])(?<xyz>\\d{3}) +(?<gg>\\d{2}) +(?<ccc>\\d{3})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Account carried at the start of the data block when the header holds none: #account|
    private static readonly Regex DataAccountPattern = new("^#(?<acct>[0-9A-Za-z]{1,16})\\|", Options);

    /// <summary>
    /// Accepted clock skew for a decrypted stamp: up to 40 s old and up to 20 s in the future, both
    /// bounds inclusive.
    /// </summary>
    public static readonly TimeSpan MaxBehind = TimeSpan.FromSeconds(40);
    public static readonly TimeSpan MaxAhead = TimeSpan.FromSeconds(20);

    /// <summary>
    /// CBC with an all-zero IV for both directions, so the same key and plaintext always give the
    /// same first block.
    /// </summary>
    private static readonly byte[] ZeroIv = new byte[16];

    private static readonly Regex TimestampPattern = new("_(?<at>\\d{2}:\\d{2}:\\d{2},\\d{2}-\\d{2}-\\d{4})$", Options);

    /// <summary>Split a received telegram into its fields, checking the CRC over everything after the CRC field.</summary>
    public static Dc09FrameStatus ParseFrame(string? text, out Dc09Frame? frame)
    {
        frame = null;
        // Only line feeds and carriage returns are stripped, so leading or trailing spaces stay
        // part of the CRC input.
        var body = (text ?? "").Trim('\n', '\r');
        if (body.Length == 0)
            return Dc09FrameStatus.Empty;
        var match = FramePattern.Match(body);
        if (!match.Success)
            return Dc09FrameStatus.Malformed;
        var crc = int.Parse(match.Groups["crc"].ValueSpan, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // The CRC covers everything after its own four hex digits, so the length field and the
        // quotes are included; the length value itself is never checked.
        if (ComputeCrc(body.AsSpan(8)) != crc)
            return Dc09FrameStatus.BadCrc;
        var encrypted = match.Groups["enc"].Length > 0;
        var rest = match.Groups["rest"].Value;
        var data = "";
        if (!encrypted)
        {
            // Data runs to the first closing bracket; anything after it, such as a timestamp, is
            // kept only in Raw.
            var close = rest.IndexOf(']');
            if (close < 0)
                return Dc09FrameStatus.Malformed;
            data = rest[..close];
        }
        var account = match.Groups["acct"].Value;
        if (account.Length == 0)
        {
            // For encrypted frames data is still empty here, so an account can only come from the
            // header until the frame is decrypted.
            var inData = DataAccountPattern.Match(data);
            if (inData.Success)
                account = inData.Groups["acct"].Value;
        }
        frame = new Dc09Frame(match.Groups["token"].Value.ToUpperInvariant(), encrypted, match.Groups["seq"].Value,
            match.Groups["rcvr"].Value, match.Groups["line"].Value, account, data, body, encrypted ? rest : "");
        return Dc09FrameStatus.Ok;
    }

    public static SiaParsedEvent? ToSiaEvent(Dc09Frame frame)
    {
        if (frame.Token != TokenSia || frame.Account.Length == 0)
            return null;
        var match = SiaDataPattern.Match(frame.Data);
        if (!match.Success) return null;
        var receiver = 0;
        var modifiers = match.Groups["mod"].Captures;
        // Modifier and value captures are added in pairs, so index i pairs each modifier with its
        // value; a later ri overwrites an earlier one, and a failed parse leaves receiver at 0.
        for (var i = 0; i < modifiers.Count; i++)
            if (modifiers[i].Value == "ri")
                int.TryParse(match.Groups["val"].Captures[i].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out receiver);
        // Up to nine digits fit in an int, so this parse cannot overflow.
        var zone = match.Groups["zone"].Length > 0 ? int.Parse(match.Groups["zone"].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture) : 0;
        return new SiaParsedEvent(NormalizeAccount(frame.Account), match.Groups["code"].Value, receiver, zone, frame.Raw);
    }

    /// <summary>Contact ID carried inside a DC-09 frame: Q/X pair, three-digit event, two-digit partition, three-digit zone.</summary>
    public static CidParsedEvent? ToContactIdEvent(Dc09Frame frame)
    {
        if (frame.Token != TokenCid || frame.Account.Length == 0)
            return null;
        var m = CidDataPattern.Match(frame.Data);
        if (!m.Success) return null;
        // Each group is digits only and at most three long, so parsing cannot fail once the
        // pattern has matched.
        int Number(string group) => int.Parse(m.Groups[group].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture);
        return new CidParsedEvent(NormalizeAccount(frame.Account),
            Number("xyz"), Number("q"), Number("gg"), Number("ccc"), frame.Raw);
    }
    /// <summary>Potential session keys, strongest first: hex (32/48/64 digits) and ASCII (16/24/32 chars).</summary>
    public static IReadOnlyList<byte[]> KeyCandidates(string key)
    {
        var trimmed = (key ?? "").Trim();
        var keys = new List<byte[]>(2);
        // A 32-character hex string is also valid ASCII, so it yields two candidates, with the hex
        // form tried first.
        if (trimmed.Length is 32 or 48 or 64 && trimmed.All(char.IsAsciiHexDigit))
            keys.Add(Convert.FromHexString(trimmed));
        if (trimmed.Length is 16 or 24 or 32 && trimmed.All(c => c is > ' ' and <= '~'))
            keys.Add(Encoding.ASCII.GetBytes(trimmed));
        return keys;
    }

    /// <summary>True when the configured secret can serve as a DC-09 session key (hex, or ASCII 16/24/32).</summary>
    public static bool IsValidKey(string key) => KeyCandidates(key).Count > 0;

    /// <summary>
    /// Sixteen random bytes rendered as 32 hex digits, which KeyCandidates reads as an AES-128 key.
    /// </summary>
    public static string GenerateKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>Decrypt an encrypted frame, testing the configured secret in every interpretation.</summary>
    public static Dc09Opened? TryDecrypt(Dc09Frame frame, string key)
    {
        // The ciphertext must be whole 16-byte blocks in hex, which means 32 hex digits per block,
        // because decryption uses no padding.
        if (!frame.Encrypted || frame.Cipher.Length == 0 || frame.Cipher.Length % 32 != 0 || !frame.Cipher.All(char.IsAsciiHexDigit))
            return null;
        var cipher = Convert.FromHexString(frame.Cipher);
        foreach (var candidate in KeyCandidates(key))
        {
            using var aes = Aes.Create();
            aes.Key = candidate;
            // With no padding, a wrong key never throws; it gives garbage that the bracket and
            // timestamp checks below reject.
            var text = Encoding.Latin1.GetString(aes.DecryptCbc(cipher, ZeroIv, PaddingMode.None));
            var close = text.IndexOf(']');
            var stamp = TimestampPattern.Match(text);
            // The stamp must end the plaintext and come after the closing bracket; otherwise this
            // key is taken as wrong.
            if (close < 0 || !stamp.Success || stamp.Index < close)
                continue;
            if (!DateTime.TryParseExact(stamp.Groups["at"].Value, TimestampFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at))
                continue;
            var firstBar = text.IndexOf('|');
            // The random pad runs up to the first bar; without a bar before the bracket, the data
            // is empty.
            var dataStart = firstBar >= 0 && firstBar < close ? firstBar : close;
            var data = dataStart >= close ? "" : text[(dataStart + 1)..close];
            // Raw keeps the header through the opening bracket, then the plaintext from the bar or
            // bracket onward, which drops the pad.
            var raw = string.Concat(frame.Raw.AsSpan(0, frame.Raw.IndexOf('[') + 1), text.AsSpan(dataStart));
            return new Dc09Opened(frame with { Data = data, Raw = raw, Cipher = "" }, at, candidate);
        }
        return null;
    }

    public static bool IsTimely(DateTime stampUtc, DateTime utcNow)
        => stampUtc >= utcNow - MaxBehind && stampUtc <= utcNow + MaxAhead;

    /// <summary>Acknowledge a frame; encrypted listeners get the secured form, padded to block and stamped.</summary>
    public static string Ack(Dc09Frame frame, byte[] key, DateTime utcNow)
        => Wrap($"\"*ACK\"{frame.Sequence}{frame.Receiver}{frame.Line}#{frame.Account}" +
                $"[{EncryptHex(Pad("]" + Timestamp(utcNow)), key)}");

    /// <summary>Random fill placed before the closing bracket to round the block up to 16 (ASCII only).</summary>
    internal static string Pad(string content)
        => RandomNumberGenerator.GetString(PadAlphabet.AsSpan(), 16 - content.Length % 16) + content;

    internal static string EncryptHex(string plain, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // Latin-1 maps each char to one byte, so the length stays a multiple of 16 as required by
        // PaddingMode.None.
        return Convert.ToHexString(aes.EncryptCbc(Encoding.Latin1.GetBytes(plain), ZeroIv, PaddingMode.None));
    }

    private static string Timestamp(DateTime utcNow)
        => "_" + utcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    public static string Ack(Dc09Frame frame) => Reply("ACK", frame);
    public static string Duh(Dc09Frame frame) => Reply("DUH", frame);

    /// <summary>
    /// The NAK carries no sequence or account and gives only the receiver's time for the panel to
    /// resync.
    /// </summary>
    public static string Nak(DateTime utcNow) => Wrap("\"NAK\"0000R0L0A0[]" + Timestamp(utcNow));

    private static string Reply(string token, Dc09Frame frame)
        => Wrap($"\"{token}\"{frame.Sequence}{frame.Receiver}{frame.Line}#{frame.Account}[]");

    /// <summary>
    /// The length is in characters, as four hex digits, and the CRC covers the same span as the
    /// length.
    /// </summary>
    internal static string Wrap(string body)
        => string.Create(CultureInfo.InvariantCulture, $"\n{ComputeCrc(body):X4}{body.Length:X4}{body}\r");

    /// <summary>SIA CRC: reflected CRC-16, polynomial 0xA001, init 0, over everything after the CRC field.</summary>
    internal static int ComputeCrc(ReadOnlySpan<char> data)
    {
        ushort crc = 0;
        foreach (var ch in data)
        {
            // Only the low byte of each char is used, so characters above 0xFF are folded.
            crc ^= (byte)ch;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    private static string NormalizeAccount(string account)
    {
        // Leading zeros are dropped so "001234" and "1234" match; an all-zero account becomes "0".
        var trimmed = account.TrimStart('0');
        return trimmed.Length == 0 ? "0" : trimmed;
    }

}
