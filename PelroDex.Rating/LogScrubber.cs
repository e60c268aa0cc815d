/*
 * Turns the tail of a log into a report-ready byte block in which personal values stand as marks.
 * Prepare takes the last bytes, decodes them as UTF-8, runs Scrub and trims the encoded result
 * again, because marks can be longer than what they replace. Scrub works in a fixed order: it
 * drops stray private-use characters, runs the caller's pre check per line, and turns marks
 * already present into one-character tokens. Regex passes and literal replacements then write
 * tokens, the tokens become marks again, and the caller's extra check runs last. A regex timeout
 * in any pass returns an empty text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PelroDex.Rating;

/// <summary>
/// Removes personal and hidden data from a text that is sent in a crash report. The address
/// of a server the program connects to and the path of a customer's files are personal, so
/// they are removed, but the name of a call in the error stack is kept, so that the place
/// where the error happened can be found.
///
/// Every kind of data is changed into a mark of its own (like <see cref="UserMark"/>), so
/// that the report still shows what kind of value stood there, but not the value itself.
/// </summary>
public static class LogScrubber
{
    /// <summary>The mark a person name is changed into, like the name of an account.</summary>
    public const string UserMark = "%USER%";
    /// <summary>The mark a folder path is changed into.</summary>
    public const string PathMark = "%PATH%";
    /// <summary>The mark a file name is changed into (the name of a file without its path).</summary>
    public const string FileMark = "%FILE%";
    /// <summary>The mark a name is changed into, like the name of a printer or of a mailbox folder.</summary>
    public const string NameMark = "%NAME%";
    /// <summary>The mark an email address is changed into.</summary>
    public const string EmailMark = "%EMAIL%";
    /// <summary>The mark a license key is changed into.</summary>
    public const string KeyMark = "%KEY%";
    /// <summary>The mark the hardware identifier of the computer is changed into.</summary>
    public const string HidMark = "%HID%";
    /// <summary>The mark the address of a server is changed into.</summary>
    public const string HostMark = "%HOST%";
    /// <summary>The mark an IP address is changed into.</summary>
    public const string IpMark = "%IP%";
    /// <summary>The mark an identifier written as a GUID is changed into.</summary>
    public const string GuidMark = "%GUID%";
    /// <summary>
    /// The mark that stands for a value written after a name like password= or "email":.
    /// </summary>
    public const string ValueMark = "%VALUE%";
    /// <summary>
    /// The mark that takes the place of a whole line that a line check failed on.
    /// </summary>
    public const string LineMark = "%LINE%";

    // While the text is scrubbed, every mark is held as a private-use character of its own,
    // so that no later check can match inside a mark. Such characters coming from outside
    // are dropped first, so they can never pass for a mark.
    private static readonly (string Mark, string Token)[] Tokens =
    [
        (UserMark, UserToken), (PathMark, PathToken), (FileMark, FileToken), (NameMark, NameToken),
        (EmailMark, EmailToken), (KeyMark, KeyToken), (HidMark, HidToken), (HostMark, HostToken),
        (IpMark, IpToken), (GuidMark, GuidToken), (ValueMark, ValueToken)
    ];
    /// <summary>
    /// These bounds must enclose every token in Tokens, eleven characters from E000 to E00A.
    /// IsToken and DropTokens rely on them, so a new entry outside the range would not be dropped
    /// from input or recognised as a mark.
    /// </summary>
    private const char FirstToken = '\uE000', LastToken = '\uE00A'; // where the words are kept
    /// <summary>
    /// The token each mark is held as in Tokens while the text is scrubbed.
    /// </summary>
    private const string UserToken = "\uE000";
    private const string PathToken = "\uE001";
    private const string FileToken = "\uE002";
    private const string NameToken = "\uE003";
    private const string EmailToken = "\uE004";
    private const string KeyToken = "\uE005";
    private const string HidToken = "\uE006";
    private const string HostToken = "\uE007";
    private const string IpToken = "\uE008";
    private const string GuidToken = "\uE009";
    private const string ValueToken = "\uE00A";
    private const string Octet = "(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])";
    private const string Label = @"[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?";

    /// <summary>
    /// The longest a single check in here can take on a text. When a check runs out of
    /// time, nothing it has done to the text so far is used, and the text is dropped whole.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    // The makers' own hosts, which are kept.
    private static readonly string[] OwnHosts = ["pelrodex.net", "pelrodex.com", "galtetra.com"];

    // A value after a name like email=user@mail.com, login=user, key=..., hid=....
    // A value in quotes keeps the words inside, so that a password that has a space in
    // it is not cut at the space and the value that is left is not the part of it.
    private static readonly Regex QueryValue = new(
        @"(?<![A-Za-z0-9])(?<name>email|mail|login|key|lic|hid|password|token)=(?:(?<q>[""'])(?<val>[^""'\r\n]*)\k<q>|(?<val>[^&\s""']*))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    // A value after a name like "email":"user@mail.com" or "login":"user".
    // The value can hold a quote, when it is written with the \" that sits in front of it.
    private static readonly Regex JsonValue = new(
        @"""(?<name>user(?:name)?|login|account|email|mail|address|host|server)""\s*:\s*""(?<val>(?:[^""\\\r\n]|\\.)*)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    // A person name, a company name or a path that has a space in it
    // is kept inside quotes and is cut with them.
    // The file key keeps the ending and cuts the name in front of it, so that the kind of
    // a file is still seen in the report.
    private static readonly Regex KeyValue = new(
        @"(?<![A-Za-z0-9\u0400-\u04FF])(?<key>file|path|folder|dir|printer|name|user|account|mailbox|subject|title|файл|папка|принтер)=(?:(?<q>"")(?<val>[^""\r\n]*)""|(?<q>')(?<val>[^\r\n]*?)'(?=[\s:,.;)\]|&]|$)|(?<val>[^\s&;|""]+))",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, Limit);
    // A command written at the end of a part, which is kept whole.
    private static readonly Regex CommandTail = new(
        @"(?<![A-Za-z0-9])(?:cmd|command)[=:] ?[A-Za-z0-9_.]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// The at sign can also be written as %40, so user%40mail.com is matched. After the at sign at
    /// least one dotted label is required. This runs after QueryValue and JsonValue, so an address
    /// written as email=... is already a value token by then.
    /// </summary>
    private static readonly Regex Email = new(
        @"[A-Za-z0-9._+\-]+(?:@|%40)[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+",
        RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// The lookarounds make only a run of exactly 32, 40 or 64 hex digits match. A 48-digit run
    /// fails all three lengths at its start, and the lookbehind stops any match later inside it, so
    /// it is left whole.
    /// </summary>
    private static readonly Regex HexToken = new(
        @"(?<![A-Za-z0-9])(?:[0-9A-Fa-f]{64}|[0-9A-Fa-f]{40}|[0-9A-Fa-f]{32})(?![A-Za-z0-9])",
        RegexOptions.CultureInvariant, Limit);
    // A license key written as groups of four to six capital letters and digits with dashes
    // between them. At least one digit is required, so that a word made only of capital
    // letters and dashes is not taken for one.
    private static readonly Regex KeyShape = new(
        @"(?<![A-Za-z0-9\-])(?=[A-Z\-]*[0-9])[A-Z0-9]{4,6}(?:-[A-Z0-9]{4,6}){2,5}(?![A-Za-z0-9\-])",
        RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// After a drive prefix like C:\ or a share prefix like \\srv\, the match runs over spaces up
    /// to a quote, angle bracket, pipe, wildcard, tab or line end. For C:\a b\x.txt done, the text
    /// " done" is taken along with the path.
    /// </summary>
    private static readonly Regex PathText = new(
        @"(?:(?<![A-Za-z0-9])[A-Za-z]:[\\/]|\\\\[^\\\s""<>|]+\\)[^""<>|*?\r\n\t]*",
        RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// Only the single path piece right after a Users folder is taken, so /Users/bob/Library
    /// becomes /Users/%USER%/Library. A drive path has already become one token by then, so this
    /// mostly meets paths without a drive letter.
    /// </summary>
    private static readonly Regex UsersFolder = new(
        @"(?<=[\\/]Users[\\/])[^\\/""<>|*?\r\n\t]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    // A mailbox or folder name written inside quotes, like folder 'Inbox/Admin' or
    // mailbox "John Smith", has to be cut too, or the name is left as is.
    private static readonly Regex QuotedName = new(
        @"(?<word>\b(?:folder|mailbox|file)\b\s*)(?<q>['""])(?<val>.*?)\k<q>(?=[\s:,.;)\]]|$)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, Limit);
    // A file name after a pipe, like file='x.zip' | D:\a\b.txt, ending in a dot and a few
    // letters or digits.
    private static readonly Regex FileAfterBar = new(
        @"(?<= \| )[^|\r\n]*?\.[A-Za-z0-9]{1,5}(?= \||\r?$)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// The groups are 8-4-4-4-12 hex digits, and neither side may touch a letter, digit or dash. A
    /// GUID written without dashes is 32 hex digits and is caught by HexToken as a key instead.
    /// </summary>
    private static readonly Regex GuidText = new(
        @"(?<![A-Za-z0-9\-])[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}(?![A-Za-z0-9\-])",
        RegexOptions.CultureInvariant, Limit);
    // An IPv4 address with an optional port. A number written after words that say it is
    // a version or a build is not taken for an address.
    private static readonly Regex Ip = new(
        @"(?<![0-9A-Za-z./])(?<!\b(?:version|ver|v|windows(?:\s+nt)?|build)[\s=:]*)(?:(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])(?![0-9A-Za-z.])(?::[0-9]{1,5})?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Limit);
    // A host name with dots in it, with an optional port, or a single name followed by a
    // port. Which of them are really servers is decided by IsHost.
    private static readonly Regex Host = new(
        @"(?<![A-Za-z0-9.\-_@%])(?<![^/:]/)(?:(?<host>[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?)+)(?![A-Za-z0-9\-_])(?<port>:[0-9]{1,5}(?![0-9:.A-Za-z]))?|(?<host>[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?)(?<port>:[0-9]{1,5}(?![0-9:.A-Za-z])))",
        RegexOptions.CultureInvariant, Limit);
    /// <summary>
    /// These are compared case-insensitively with the first piece of a dotted name. A name starting
    /// with one of them counts as a server even when it has capital letters or an unknown ending.
    /// </summary>
    private static readonly HashSet<string> ServerLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "imap", "smtp", "pop", "pop3", "mail", "mx", "webmail", "exchange", "outlook",
        "autodiscover", "owa", "ftp", "www"
    };
    // The endings that tell a host name written in lower case.
    private static readonly HashSet<string> Zones = new(StringComparer.Ordinal)
    {
        "com", "net", "org", "edu", "gov", "info", "biz", "io", "co", "me", "app", "dev", "cloud",
        "online", "ru", "ua", "by", "kz", "de", "fr", "it", "es", "pt", "nl", "pl", "uk", "us",
        "ca", "au", "jp", "kr", "cn", "tw", "br", "in", "tr", "se", "fi", "dk", "no", "cz", "hu",
        "ro", "bg", "il", "ir", "vn", "local", "lan", "internal", "corp"
    };
    /// <summary>
    /// These are compared with the word WordBefore finds; they only count for a single name
    /// followed by a port of at least two digits.
    /// </summary>
    private static readonly string[] ServerWords = { "host", "server", "сервер", "хост" };
    // A single name with a port that holds one of these is taken for the name of a server.
    private static readonly string[] ServerPieces =
        { "mail", "smtp", "imap", "pop", "srv", "server", "host", "exch" };
    /// <summary>
    /// True only for the eleven token characters, the ones that stand for marks while scrubbing.
    /// </summary>
    private static bool IsToken(char c) => c is >= FirstToken and <= LastToken;

    /// <summary>
    /// Changes the working characters in the text back into their marks.
    /// </summary>
    private static string TokensToMarks(string text)
    {
        // Each token is one private-use character that no mark text contains, so the order of
        // these replacements does not change the result.
        var result = text;
        foreach (var (mark, token) in Tokens)
            result = result.Replace(token, mark, StringComparison.Ordinal);
        return result;
    }
    // Whether a value is already a mark, alone or followed by the ending of a file.
    private static bool IsMark(string value)
    {
        // A value counts as a mark when it is a token alone, or a token followed directly by a
        // file ending. For example, token plus ".pdf" gives ExtensionStart 1 and is a mark. Token
        // plus "x.pdf" gives 2 and is not.
        if (value.Length == 0 || !IsToken(value[0])) return false;
        return value.Length == 1 || ExtensionStart(value) == 1;
    }

    /// <summary>
    /// Where the ending a file name has starts, the dot and a few letters or digits that
    /// come last, or -1 when there is none.
    /// </summary>
    private static int ExtensionStart(string value)
    {
        // The last dot is used, so "a.tar.gz" gives 5 and "report.final.docx" gives 12. ".bashrc"
        // gives -1, because its only dot is at 0.
        int dot = value.LastIndexOf('.');
        if (dot <= 0) return -1; // no dot, or nothing in front of it
        int len = value.Length - dot - 1;
        // An ending of six or more characters, like ".backup", is not taken for a file ending.
        if (len is < 1 or > 5) return -1;
        for (int i = dot + 1; i < value.Length; i++)
            if (!IsAsciiLetterOrDigit(value[i])) return -1;
        return dot;
    }

    // A path is changed into the path mark; a closing quote the path took along is put back.
    private static string CutPaths(string text) => PathText.Replace(text, m =>
        m.Index > 0 && text[m.Index - 1] == '\'' && m.Length > 3 && text[m.Index + m.Length - 1] == '\''
            ? PathToken + '\'' : PathToken);
    // A value that a mark is already in is left as it is, instead of having a word written over it.
    private static string CutKeyValue(Match m)
    {
        // For a quoted value, val is what stands inside the quotes, so the quotes are not part of
        // the test.
        string val = m.Groups["val"].Value;
        // A value that an earlier pass turned into a token, like path= followed by a path token,
        // is returned unchanged.
        if (IsMark(val)) return m.Value;
        string key = m.Groups["key"].Value, q = m.Groups["q"].Value;
        string mark;
        if (key.Equals("file", StringComparison.OrdinalIgnoreCase) || key.Equals("файл", StringComparison.OrdinalIgnoreCase))
        {
            // With file=report.pdf the ending starts at 6, so the mark becomes the file token plus
            // ".pdf", and the text ends as file=%FILE%.pdf. For file=README there is no ending and
            // only the token is written.
            int dot = ExtensionStart(val);
            mark = FileToken + (dot > 0 ? val[dot..] : "");
        }
        else if (key.Equals("path", StringComparison.OrdinalIgnoreCase) || key.Equals("folder", StringComparison.OrdinalIgnoreCase)
              || key.Equals("dir", StringComparison.OrdinalIgnoreCase) || key.Equals("папка", StringComparison.OrdinalIgnoreCase))
            mark = PathToken;
        else
            mark = NameToken;
        // The key keeps the case it was written in. For an unquoted value q is empty, so no quotes
        // are added.
        return key + "=" + q + mark + q;
    }
    // A file name after a pipe is changed into the file mark, unless a mark already stands
    // in front of its ending or the part is a command.
    private static string CutFileAfterBar(Match m)
    {
        // The value runs from after " | " to a file ending that comes before the next " |" or the
        // line end.
        string value = m.Value;
        int dot = value.LastIndexOf('.');
        // For " | %FILE%.pdf", the character before the dot is a token, so the value is returned
        // as it stands.
        if (dot > 0 && IsToken(value[dot - 1])) return value; // a word of the program sits there already
        // For " | command: Mail.Send", the tail matches CommandTail, so the name of the command is
        // not cut even though it looks like a file.
        if (CommandTail.IsMatch(value)) return value;
        return FileToken;
    }
    // An IP address is cut unless it is the program's own version.
    private static string CutAddresses(string text, string version, string[] names) =>
        Ip.Replace(text, m => IsProductVersion(text, m.Index, m.Value, version, names) ? m.Value : IpToken);
    // A host name is cut unless it is kept by KeepsItsName, and only when IsHost takes it
    // for the name of a server.
    private static string CutHosts(string text) => Host.Replace(text, m =>
    {
        // The host group holds the name without its port. The port group, when present, includes
        // the colon.
        string host = m.Groups["host"].Value;
        var port = m.Groups["port"];
        if (KeepsItsName(text, m.Index, host, port.Success)) return m.Value;
        string word = WordBefore(text, m.Index, out bool assigned);
        // The port group's length minus one is its digit count, so ":8080" gives 4 and a name
        // without a port gives 0.
        return IsHost(host, port.Success ? port.Length - 1 : 0, word) ? HostToken : m.Value;
    });

    /// <summary>
    /// The program's version when it is made only of digits and dots, with a dot inside it,
    /// or an empty text otherwise.
    /// </summary>
    private static string VersionPrefix(string productVersion)
    {
        // " 4.12.3 " gives "4.12.3". "4.12-beta" gives "" because of the dash. "412" gives ""
        // because it has no dot. "4." and ".4" give "" because the dot is at an end.
        string value = (productVersion ?? "").Trim();
        if (value.Length < 3 || value.IndexOf('.') <= 0 || value[^1] == '.') return "";
        foreach (char c in value)
            if (c is not ('.' or (>= '0' and <= '9'))) return "";
        return value;
    }

    /// <summary>The names the program has given itself: its name, the name without spaces, and its code.</summary>
    private static string[] ProductNames(string productName, string sku)
    {
        // The list holds at most three names: the name, the name without spaces, and the code.
        var names = new List<string>(3);
        string name = (productName ?? "").Trim();
        // A name shorter than three characters is not used, since it could match too much of the
        // text.
        if (name.Length >= 3)
        {
            // A log can hold a name without the spaces between its words, or with them.
            names.Add(name);
            // "Log Viewer" adds "LogViewer" as well. A name without spaces gives the same text, so
            // it is added only once.
            string tight = name.Replace(" ", "", StringComparison.Ordinal);
            if (tight.Length >= 3 && tight.Length != name.Length) names.Add(tight);
        }
        string code = (sku ?? "").Trim();
        // The code is used from two characters up, so it is the shortest text that can keep a
        // version.
        if (code.Length >= 2) names.Add(code);
        return names.ToArray();
    }

    /// <summary>
    /// Whether a number with dots in it is the program's own version: it starts with that
    /// version, or it follows one of the program's names after a space.
    /// </summary>
    private static bool IsProductVersion(string text, int index, string value, string version, string[] names)
    {
        if (version.Length > 0 && value.StartsWith(version, StringComparison.Ordinal) && (value.Length == version.Length || value[version.Length] == '.'))
            return true;
        // Only a single space directly before the number links it to a name.
        if (index < 2 || text[index - 1] != ' ') return false;
        // Each name is compared so that it ends right before that space, ignoring case.
        int nameEnd = index - 1;
        foreach (string name in names)
        {
            int start = nameEnd - name.Length;
            if (start < 0 || string.Compare(text, start, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0)
                continue;
            if (start == 0 || !char.IsLetterOrDigit(text[start - 1]))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a host-like name is kept: it is the type of an exception, a call follows it,
    /// it is the value of cmd= or command=, or it stands in a frame of the error stack.
    /// </summary>
    private static bool KeepsItsName(string text, int index, string host, bool hasPort)
    {
        // This is an ordinal check, so "System.IO.IOException" is kept but a name ending in
        // "exception" is not.
        if (host.EndsWith("Exception", StringComparison.Ordinal)) return true; // the type of an exception
        int end = index + host.Length;
        // A name followed by a bracket is the name of a call.
        if (!hasPort && end < text.Length && text[end] == '(') return true;
        // The assigned flag makes sure cmd or command is followed by '=' or ':', not only by
        // spaces.
        string word = WordBefore(text, index, out bool assigned);
        // What follows cmd= or command= is a command and not a place.
        if (assigned && (word.Equals("cmd", StringComparison.OrdinalIgnoreCase) || word.Equals("command", StringComparison.OrdinalIgnoreCase)))
            return true;
        // A name written after "at " in a stack frame keeps its name even when it looks like a
        // host.
        return IsFrameAt(text, index);
    }

    /// <summary>
    /// The word right before the address, across at most two spaces, '=' or ':' signs, or
    /// an empty text when none of those stands there. <paramref name="assigned"/> tells
    /// whether one of them was '=' or ':'.
    /// </summary>
    private static string WordBefore(string text, int index, out bool assigned)
    {
        // At most two characters are stepped over. For "host: mail.x.org" the space and the colon
        // are passed, assigned is set, and "host" is returned.
        assigned = false;
        int end = index;
        while (end > 0 && index - end < 2
            && (text[end - 1] == ' ' || text[end - 1] == '=' || text[end - 1] == ':'))
        {
            if (text[end - 1] != ' ') assigned = true;
            end--;
        }
        // A name with no space, '=' or ':' right before it gets an empty word.
        if (end == index) return ""; // no separator before the address
        int start = end;
        while (start > 0 && char.IsLetter(text[start - 1])) start--;
        return text[start..end];
    }

    /// <summary>Whether the address is the place where a frame of the error stack has stopped.</summary>
    private static bool IsFrameAt(string text, int index)
    {
        // A frame is "at Company.Program.Object.Method", with "at " at the start of a line,
        // after a tab, or after a space that follows a separator.
        int start = index - 3;
        // A typical frame line "   at Foo.Bar" has 'a', 't' and a space right before the name.
        if (start < 0 || text[start] != 'a' || text[start + 1] != 't' || text[start + 2] != ' ') return false;
        // "at " at the very start of the text counts as a frame.
        if (start == 0) return true;
        char before = text[start - 1];
        if (before == '\n' || before == '\t') return true;
        // A frame can be the last one of a message too, with a separator in front of it.
        if (before != ' ') return false;
        // For " at X" at the start, only the one space stands before "at ".
        if (start == 1) return true;
        char sep = text[start - 2];
        // "x | at Foo.Bar" counts as a frame, because '|' stands before the space. "was at
        // home.net" does not, because 's' stands there.
        return sep == ' ' || sep == '\n' || sep == '\t' || sep == '|' || sep == ';' || sep == ':';
    }

    /// <summary>
    /// This is the last decision for a Host match: true cuts the name to the host mark, false
    /// leaves it in the text.
    /// </summary>
    private static bool IsHost(string host, int portDigits, string wordBefore)
    {
        if (host.Length == 0) return false;
        // A name of the makers' own hosts is always left in the text.
        if (IsOwnHost(host)) return false;
        string[] pieces = host.Split('.');
        // From here on, names that were written with a port are judged.
        if (portDigits > 0)
        {
            // A name with a port is a server when it holds a letter and either has dots in
            // it, or has a port of two digits or more and a server word in it or before it.
            bool hasName = false;
            foreach (char c in host)
                if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') { hasName = true; break; }
            // A name made only of digits and dots is not a server here. Four-part addresses have
            // already been cut by CutAddresses.
            if (!hasName) return false;
            // "db.local:5432" is cut, since it has a dot and a port.
            if (pieces.Length >= 2) return true;
            // "db:5" has a one-digit port and is kept.
            if (portDigits < 2) return false;
            foreach (string piece in ServerPieces)
                if (host.Contains(piece, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string word in ServerWords)
                if (wordBefore.Equals(word, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        // A single name without a port is never cut.
        if (pieces.Length < 2) return false; // a single name without a port is not an address
        // A first piece like mail or smtp tells a server. Otherwise the last piece has to be
        // a known ending and the whole name has to be in lower case, so that an identifier
        // with capital letters is left whole.
        if (ServerLabels.Contains(pieces[0])) return true;
        // "api.example.com" is cut. "System.Net.Http" is kept, because "Http" is not in Zones, and
        // Zones is compared ordinally, so "Net" does not match "net" either.
        return Zones.Contains(pieces[^1]) && host == host.ToLowerInvariant();
    }

    // The makers' own hosts are kept.
    private static bool IsOwnHost(string host)
    {
        // A name matches an own host when it equals it or ends with a dot plus it. A name that
        // only ends with the same letters, without a dot before them, is not kept.
        foreach (string own in OwnHosts)
            if (host.Equals(own, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + own, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
    /// <summary>
    /// Only ASCII counts, so an ending with other letters, like ".док", is not a file ending.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';

    /// <summary>
    /// Runs a check over every line of the text, one at a time, so that what one line
    /// writes can never run across another. The new line in the end of a line is set
    /// apart and put back after the check, so that it is not cut as a part of the line,
    /// and an empty line is left as it is.
    /// </summary>
    private static string ApplyPerLine(string text, Func<string, string> extra)
    {
        // Splitting on '\n' alone leaves a '\r' at the end of each line that used "\r\n".
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // The '\r' is taken off before the check and put back after it, so a check never sees
            // or removes it.
            bool crlf = line.Length > 0 && line[^1] == '\r';
            if (crlf) line = line[..^1];
            // Empty lines skip the check, so it is never called with an empty text.
            if (line.Length > 0)
            {
                try
                {
                    // A check that returns null leaves an empty line.
                    line = extra(line) ?? string.Empty;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // A line the check fails on is replaced by the line mark.
                    line = LineMark;
                }
            }
            // Every piece is put back with the '\n' it was split on, so the line count stays the
            // same.
            lines[i] = crlf ? line + "\r" : line;
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// The trimmed value is replaced wherever it stands, ignoring case. A null, blank or too short
    /// value leaves the text as it is, for example a four-character key when six are required.
    /// </summary>
    private static string ReplaceLiteral(string text, string value, string mark, int minLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return text;
        var needle = value.Trim();
        if (needle.Length < minLength) return text;
        return text.Replace(needle, mark, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The last <paramref name="maxBytes"/> bytes of a file or less. The end of a log is
    /// taken, because that is the last part of the run that is reported. The part starts
    /// after a new line when one is there, and otherwise never in the middle of a character.
    /// </summary>
    public static byte[] TailBytes(byte[] all, int maxBytes)
    {
        // A null array throws, but an empty one is returned as it is.
        ArgumentNullException.ThrowIfNull(all);
        if (maxBytes <= 0) return [];
        // A block that already fits is returned as the same array, not as a copy.
        if (all.Length <= maxBytes) return all;
        // With 100 bytes and a limit of 30, the start is 70. A newline at 75 moves the start to
        // 76, so 24 bytes are returned.
        int start = all.Length - maxBytes;
        int nl = Array.IndexOf(all, (byte)'\n', start); // byte of a new line is not in the middle of other bytes
        // A newline that is the very last byte would leave nothing, so in that case the UTF-8 rule
        // below is used instead.
        if (nl >= 0 && nl + 1 < all.Length) start = nl + 1;
        else
            while (start < all.Length && (all[start] & 0xC0) == 0x80) start++; // do not start in the middle of a character
        // The range makes a new array that holds only the tail.
        return all[start..];
    }

    /// <summary>
    /// What is added to a crash report: the last <paramref name="maxBytes"/> of a text,
    /// scrubbed, and cut again after that, so that the marks written in the place of
    /// secrets do not make it longer than the limit.
    /// </summary>
    public static byte[] Prepare(byte[] rawTail, int maxBytes, string userName, string hardwareId,
        string licenseKey, Func<string, string> extra = null, Func<string, string> pre = null,
        string productVersion = null, string productName = null, string sku = null)
    {
        // The raw tail is cut before decoding, so the scrub passes never see more than maxBytes of
        // text.
        ArgumentNullException.ThrowIfNull(rawTail);
        var text = Encoding.UTF8.GetString(TailBytes(rawTail, maxBytes));
        // A byte-order mark at the start is dropped.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        return TailBytes(Encoding.UTF8.GetBytes(Scrub(text, userName, hardwareId, licenseKey, extra, pre,
            productVersion, productName, sku)), maxBytes);
    }

    /// <summary>
    /// Each character in the token range becomes '?', so the text keeps its length and no outside
    /// character can later turn into a mark.
    /// </summary>
    private static string DropTokens(string text)
    {
        var result = text;
        for (char c = FirstToken; c <= LastToken; c++)
            result = result.Replace(c, '?');
        return result;
    }

    /// <summary>
    /// The comparison is ordinal, so only marks in upper case, like %USER%, become tokens.
    /// </summary>
    private static string MarksToTokens(string text)
    {
        var result = text;
        foreach (var (mark, token) in Tokens)
            result = result.Replace(mark, token, StringComparison.Ordinal);
        return result;
    }

    /// <summary>
    /// Returns the text with personal and hidden data changed into marks, with
    /// <paramref name="extra"/>, when given, run over every line afterwards.
    /// </summary>
    public static string Scrub(string text, string userName,
        string hardwareId = null, string licenseKey = null, Func<string, string> extra = null,
        Func<string, string> pre = null,
        string productVersion = null, string productName = null, string sku = null)
    {
        // Null and empty text both give an empty text, and pre and extra are not called.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Any regex in the passes below that runs out of time ends in the catch, and the whole
        // text is dropped.
        try
        {
        // Characters of the range used for the marks while scrubbing are dropped from the
        // text first, so nothing from outside can pass for a mark.
        text = DropTokens(text);
        // The caller's own check runs over every line before anything else is cut.
        if (pre != null) text = ApplyPerLine(text, pre);
        // Marks already in the text are held as working characters, so that no later check
        // matches inside them.
        text = MarksToTokens(text);
        // The program's own version and names, which are kept where an address is cut.
        string version = VersionPrefix(productVersion);
        // Both the version and the names are used only by CutAddresses.
        string[] names = ProductNames(productName, sku);
        // The exact license key is cut first, before KeyShape or HexToken could match only a part
        // of it. Six characters is the shortest key that is cut.
        text = ReplaceLiteral(text, licenseKey, KeyToken, 6);
        text = QueryValue.Replace(text, m =>
            IsMark(m.Groups["val"].Value) ? m.Value : m.Groups["name"].Value + "=" + ValueToken);
        // The result is written without spaces around the colon, so "email" : "x" becomes
        // "email":"%VALUE%".
        text = JsonValue.Replace(text, m =>
            IsMark(m.Groups["val"].Value) ? m.Value : "\"" + m.Groups["name"].Value + "\":\"" + ValueToken + "\"");
        text = Email.Replace(text, EmailToken);
        // GUIDs get their own mark before HexToken runs.
        text = GuidText.Replace(text, GuidToken);
        // A long hex number is usually a key or a hash.
        text = HexToken.Replace(text, KeyToken);
        // "AB12-CDEF-3456" has three groups and a digit, so it is cut. "ABCD-EFGH-IJKL" has no
        // digit and is left.
        text = KeyShape.Replace(text, KeyToken);
        // PathText can take a closing single quote along with the path. When a quote also stands
        // right before the path, it is put back, so 'C:\a b\x.txt' becomes '%PATH%'.
        text = CutPaths(text);
        // KeyValue, which runs next, then finds path= followed by a token, and IsMark keeps it as
        // it is.
        text = UsersFolder.Replace(text, m => IsMark(m.Value) ? m.Value : UserToken);
        // A value after a name like file=, path= or printer=.
        text = KeyValue.Replace(text, CutKeyValue);
        // folder 'Inbox/Admin' becomes folder '%NAME%'. The word and the kind of quote are kept.
        text = QuotedName.Replace(text, m =>
            IsMark(m.Groups["val"].Value) ? m.Value : m.Groups["word"].Value + m.Groups["q"].Value + NameToken + m.Groups["q"].Value);

        // A file after a pipe.
        text = FileAfterBar.Replace(text, CutFileAfterBar);

        text = CutAddresses(text, version, names);
        // Tokens written by the passes above are not in Host's character classes, so no name is
        // found inside a mark.
        text = CutHosts(text);

        // The user name and the hardware id are cut wherever they are still left.
        text = ReplaceLiteral(text, userName, UserToken, 3);
        // The user name and the hardware id run last, on text where every earlier value is already
        // a single token. A literal therefore never matches inside a mark. Hardware ids need five
        // characters, user names three.
        text = ReplaceLiteral(text, hardwareId, HidToken, 5);

        // Marks are restored before extra runs, so the caller's check sees the final marks.
        text = TokensToMarks(text);
        // The caller's own check for the end runs over every line.
        return extra == null ? text : ApplyPerLine(text, extra);
        }
        catch (RegexMatchTimeoutException)
        {
            // A check that ran out of time leaves the text only partly scrubbed, so nothing
            // is sent. A report with nothing in it is better than one that has a person on it.
            return string.Empty;
        }
    }
}
