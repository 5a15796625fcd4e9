// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
namespace Selvavel.Shared;

public static class NameFormatting
{
    /// <summary>
    /// Capitalises each part of a name typed all in lower or upper case ("o'neal" becomes "O'Neal",
    /// "mcallister" becomes "McAllister"); a part that already mixes cases, such as "DeShawn", is kept.
    /// </summary>
    public static string ProperCase(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Select(ProperCaseWord));
    }

    private static string ProperCaseWord(string word)
    {
        if (word.Any(char.IsUpper) && word.Any(char.IsLower)) return word;

        var chars = word.ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            bool startsPart = i == 0 || chars[i - 1] is '\'' or '-' || (i == 2 && char.ToLowerInvariant(chars[0]) == 'm' && chars[1] == 'c' && chars.Length > 3);
            if (startsPart) chars[i] = char.ToUpperInvariant(chars[i]);
        }
        return new string(chars);
    }
}
