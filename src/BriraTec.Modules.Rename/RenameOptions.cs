/*
 * Settings read by BuildNewFileName; the defaults leave a name unchanged. HasRules is true only
 * when a setting that can alter the name is active. Replace, RegexReplace, CaseSensitive,
 * DateFormat, the placement flags, Separator and the number settings alone do not count.
 */
namespace BriraTec.Modules.Rename;

public sealed class RenameOptions
{
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Find { get; set; } = "";
    public string Replace { get; set; } = "";
    public bool CaseSensitive { get; set; }
    public CaseMode CaseMode { get; set; } = CaseMode.None;
    public string RemoveChars { get; set; } = "";
    public int TrimStart { get; set; }
    public int TrimEnd { get; set; }
    public string RegexFind { get; set; } = "";
    public string RegexReplace { get; set; } = "";
    public bool AddDate { get; set; }
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    public bool DateAtEnd { get; set; }
    public bool AddNumber { get; set; }
    /// <summary>
    /// Added to the zero-based file index, so the first file gets this number.
    /// </summary>
    public int NumberStart { get; set; } = 1;
    /// <summary>
    /// Values below 1 are treated as 1 when formatting.
    /// </summary>
    public int NumberDigits { get; set; } = 2;
    public bool NumberAtEnd { get; set; }
    public string Separator { get; set; } = "_";

    public bool HasRules =>
        Prefix.Length > 0 || Suffix.Length > 0 || Find.Length > 0 ||
        CaseMode != CaseMode.None || RemoveChars.Length > 0 || TrimStart > 0 || TrimEnd > 0 ||
        RegexFind.Length > 0 || AddDate || AddNumber;
}
