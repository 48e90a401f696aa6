/*
 * Turns a requested font name into a TelopFace and lists the installed Japanese faces. Resolve
 * first tries FindByName (family name, then PostScript or full name across every face from
 * AllFonts) and otherwise takes the first installed entry of Fallbacks. Describe then converts the
 * chosen font to em metrics and disposes it. Japanese walks the same AllFonts sequence and
 * disposes each face after reading it. Name lookups go through Informational, Matches and
 * Localized, which try a preferred locale, then English, then the first entry.
 */
using SharpGen.Runtime;
using Vortice.DirectWrite;

namespace StageMaster.Telop;

/// <summary>
/// テロップの字体を解決する。指定名が見つからなければ日本語の代替フォントへ落とす。
/// </summary>
internal static class TelopFonts
{
    /// <summary>指定名の書体を探し、無ければ<see cref="Fallbacks"/>の先頭から見つかったものを使う。</summary>
    public static TelopFace Resolve(IDWriteFactory factory, IDWriteFontCollection collection, string requested)
    {
        IDWriteFont? font = null;
        // A blank or whitespace name skips the lookup and goes straight to the fallbacks, and no
        // warning is logged.
        if (!string.IsNullOrWhiteSpace(requested))
        {
            font = FindByName(collection, requested);
            if (font is not null) return Describe(font);
        }

        foreach (var (family, weight) in Fallbacks)
        {
            // Families that are not installed are skipped, and the first installed one is returned
            // at once, so later entries are never tried.
            if (!collection.FindFamilyName(family, out uint i)) continue;
            using var fam = collection.GetFontFamily(i);
            font = fam.GetFirstMatchingFont(weight, FontStretch.Medium, FontStyle.Normal);
            if (!string.IsNullOrWhiteSpace(requested))
                Console.Error.WriteLine($"telop: font not found: {requested} → {family}");
            return Describe(font);
        }

        // Reached only when none of the fallback families is installed.
        throw new TelopException("日本語の代替フォントが見つかりません");
    }

    // まずファミリー名で引く。
    private static IDWriteFont? FindByName(IDWriteFontCollection collection, string name)
    {
        if (collection.FindFamilyName(name, out uint index))
        {
            using var family = collection.GetFontFamily(index);
            // A family-name hit yields that family's regular, medium, normal face, even when the
            // family has bolder faces.
            return family.GetFirstMatchingFont(
                FontWeight.Regular, FontStretch.Medium, FontStyle.Normal);
        }

        // ファミリー名で見つからなければ、全書体のPostScript名・フルネームと照合する。
        foreach (var font in AllFonts(collection))
        {
            // The matched font is returned undisposed and Describe disposes it. Leaving the
            // foreach early also disposes the AllFonts iterator and the family it currently holds.
            if (Matches(font, InformationalStringId.PostscriptName, name)
                || Matches(font, InformationalStringId.FullName, name)) return font;
            // Faces that do not match are disposed here, so each face yielded by AllFonts is
            // released either here or by the caller.
            font.Dispose();
        }
        return null;
    }

    /// <summary>導入されている日本語フォントを列挙する。
    /// <b>合成書体（<see cref="FontSimulations"/>）は除外</b>し、PostScript名で重複を除いて表示名順に並べる。</summary>
    public static List<TelopFontInfo> Japanese(IDWriteFontCollection collection)
    {
        var list = new List<TelopFontInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var font in AllFonts(collection))
        {
            using var matched = font;
            // Simulated bold or oblique faces are skipped, so only real faces are listed.
            if (matched.Simulations != FontSimulations.None) continue;

            // 「あ」が描ける＝日本語フォントとみなす。
            if (!matched.HasCharacter('あ')) continue;

            // キーはロケールに依存しないPostScript名。
            string? key = Informational(matched, InformationalStringId.PostscriptName);
            // Add returns false for a PostScript name that is already listed (case ignored), so
            // the first face enumerated under that name is kept. Faces with no PostScript name are
            // dropped.
            if (key is null || !seen.Add(key)) continue;

            using var family = matched.FontFamily;
            using var familyNames = family.FamilyNames;
            using var faceNames = matched.FaceNames;
            string face = Localized(faceNames, "ja-jp");
            string familyName = Localized(familyNames, "ja-jp");
            list.Add(new TelopFontInfo(key,
                face.Length == 0 ? familyName : familyName + " " + face));
        }
        list.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>全ファミリーの全書体。返した書体の破棄は呼び出し側が行う。</summary>
    private static IEnumerable<IDWriteFont> AllFonts(IDWriteFontCollection collection)
    {
        // Enumeration is lazy, and each family is disposed once all its fonts have been yielded.
        for (uint i = 0; i < collection.FontFamilyCount; i++)
        {
            using var family = collection.GetFontFamily(i);
            for (uint f = 0; f < family.FontCount; f++) yield return family.GetFont(f);
        }
    }

    /// <summary>書体を<see cref="TelopFace"/>へ変換し、書体を破棄する。ファミリー名は英語名を優先する。</summary>
    private static TelopFace Describe(IDWriteFont font)
    {
        using (font)
        using (var family = font.FontFamily)
        using (var names = family.FamilyNames)
        {
            var m = font.Metrics;
            // For example, an Ascent of 1854 with 2048 design units per em gives about 0.905.
            float unit = m.DesignUnitsPerEm;
            return new TelopFace(Localized(names, "en-us"), font.Weight, font.Style, font.Stretch,
                // em単位の値
                m.Ascent / unit, m.Descent / unit);
        }
    }

    private static bool Matches(IDWriteFont font, InformationalStringId id, string name)
    {
        font.GetInformationalStrings(id, out var strings, out RawBool exists);
        // A missing string set counts as no match rather than an error.
        if (!exists || strings is null) return false;
        using (strings)
        {
            for (uint i = 0; i < strings.Count; i++)
                if (string.Equals(strings.GetString(i), name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>情報文字列の先頭の値。無ければnull。</summary>
    private static string? Informational(IDWriteFont font, InformationalStringId id)
    {
        font.GetInformationalStrings(id, out var strings, out RawBool exists);
        if (!exists || strings is null) return null;
        using (strings) return strings.Count > 0 ? strings.GetString(0) : null;
    }

    /// <summary>指定ロケールの値を選ぶ。無ければ英語、それも無ければ先頭。</summary>
    private static string Localized(IDWriteLocalizedStrings strings, string preferred = "ja-jp")
    {
        // An empty collection yields "", which Japanese treats as no face name.
        if (strings.Count == 0) return "";
        if (strings.FindLocaleName(preferred, out uint i)) return strings.GetString(i);
        if (strings.FindLocaleName("en-us", out i)) return strings.GetString(i);
        return strings.GetString(0);
    }

    // 代替フォント（Yu Gothic Bold→Meiryo Bold→MS Gothic）。
    private static readonly (string Family, FontWeight Weight)[] Fallbacks =
    {
        ("Yu Gothic", FontWeight.Bold),
        ("Meiryo", FontWeight.Bold),
        ("MS Gothic", FontWeight.Regular),
    };
}
