/*
 * String helpers for captions that draw nothing. Characters splits text into grapheme clusters,
 * and ParseRuby and VerticalCells work on that list. ParseRuby removes 《reading》 markup and
 * returns the remaining base characters together with ruby ranges into them. VerticalCells groups
 * characters for vertical setting into upright, tate-chu-yoko and sideways cells. RubyStarts
 * spreads ruby glyphs across a base span from their advances.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace StageMaster.Telop;

/// <summary>
/// Start is inclusive and End exclusive, both as indexes into the base characters that ParseRuby
/// returns.
/// </summary>
public sealed record Ruby(int Start, int End, string Text);

/// <summary>ルビ・縦書きなど文字列処理の純粋部分。</summary>
public static class TelopText
{
    /// <summary>書記素クラスタの列。絵文字や<c>が</c>は1文字として数える。</summary>
    public static List<string> Characters(string s)
    {
        var result = new List<string>();
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) result.Add(e.GetTextElement());
        return result;
    }

    // 《》の中身を直前の漢字列へルビとして掛ける。｜で親文字の開始位置を明示できる。
    public static (List<string> baseChars, List<Ruby> ruby) ParseRuby(string line)
    {
        var baseChars = new List<string>();
        // The position in baseChars where a ｜ was seen. The bar itself is added only after it
        // proves unused.
        int? explicitStart = null;
        // 使われなかった｜を親文字へ戻す。
        void RestoreBar()
        {
            if (explicitStart is { } position)
            {
                baseChars.Insert(position, "｜");
                explicitStart = null;
            }
        }
        var ruby = new List<Ruby>();
        // Automatic starts never step back past this point, so adjacent rubies cannot claim each
        // other's kanji.
        var lastRubyEnd = 0; // 直前のルビまでの親文字数
        var rest = Characters(line);
        for (var i = 0; i < rest.Count;)
        {
            var element = rest[i];
            if (element == "｜")
            {
                RestoreBar(); // 前の｜は使われなかったので戻す
                explicitStart = baseChars.Count;
                i++;
                continue;
            }
            if (element == "《")
            {
                var close = rest.IndexOf("》", i + 1);
                // Needs a non-empty reading and a closing 》; otherwise 《 stays in the text as an
                // ordinary character.
                if (close > i + 1)
                {
                    var start = explicitStart ?? baseChars.Count;
                    if (explicitStart is null)
                        while (start > lastRubyEnd && IsKanji(baseChars[start - 1])) start--;
                    if (start < baseChars.Count)
                    {
                        var text = string.Concat(rest.GetRange(i + 1, close - i - 1));
                        ruby.Add(new(start, baseChars.Count, text));
                        lastRubyEnd = baseChars.Count;
                        explicitStart = null;
                        i = close + 1;
                        continue;
                    }
                    // No kanji came before the marker, so 《 stays in the text, scanning continues
                    // after it, and any pending bar is restored.
                    RestoreBar();
                }
            }
            baseChars.Add(element);
            i++;
        }
        RestoreBar(); // 閉じられなかった｜を消さずに残す
        return (baseChars, ruby);
    }

    public enum CellKind { Upright, TateChuYoko, Sideways }

    public sealed record CellText(CellKind Kind, string Text, int Characters);

    // 全角は1文字ずつ直立。半角の連続は、数字1〜2桁・!や?の2〜3連・空白以外の1文字なら縦中横、
    // それ以外は横転。Charactersはセルに含まれる書記素の数。
    public static List<CellText> VerticalCells(IReadOnlyList<string> chars)
    {
        var cells = new List<CellText>();
        var i = 0;
        while (i < chars.Count)
        {
            if (!IsHalfWidth(chars[i]))
            {
                cells.Add(new(CellKind.Upright, chars[i], 1)); // 全角の空白も1セル
                i++;
                continue;
            }
            var end = i;
            while (end < chars.Count && IsHalfWidth(chars[end])) end++;
            // Trace: "12" and "!?" and "a" become tate-chu-yoko, while "123", "AB" and a lone
            // space become sideways.
            var run = string.Concat(chars.Skip(i).Take(end - i));
            bool TatechuDigits() => run.Length <= 2 && run.All(char.IsAsciiDigit);
            bool TatechuMark() =>
                run.Length is 2 or 3 && run.All(ch => ch is '!' or '?');
            bool SingleChar() => run.Length == 1 && run[0] != 0x20; // 空白1文字は横転
            var kind = TatechuDigits() || TatechuMark() || SingleChar()
                ? CellKind.TateChuYoko
                : CellKind.Sideways;
            // Half-width elements are always single chars, so end - i also equals run.Length.
            cells.Add(new(kind, run, end - i));
            i = end;
        }
        return cells;
    }

    // ルビ各字の開始位置。親字範囲の余りを字間へ等分し、ルビ列を親字範囲の中央に置く。
    // 親字範囲より長いときは字間を詰めず、中央揃えで左右へはみ出す。
    public static float[] RubyStarts(IReadOnlyList<float> advances, float from, float to)
    {
        var sum = advances.Sum();
        // Trace: span 0-60 with advances 20 and 20 gives sum 40, gap 10 and x = 5, so the starts
        // are 5 and 35. With advances 30, 30 and 30 the gap is 0 and the starts are -15, 15 and
        // 45.
        var gap = Math.Max(0, (to - from - sum) / advances.Count);
        var x = (from + to - sum - gap * advances.Count) / 2 + gap / 2;
        var starts = new float[advances.Count];
        for (var i = 0; i < advances.Count; i++)
        {
            starts[i] = x;
            x += advances[i] + gap;
        }
        return starts;
    }

    // 漢字(々〆〇・ヶなどの漢字扱いの記号を含む)の判定。
    private static bool IsKanji(string element)
    {
        // Only the first code point is decoded, so a cluster is judged by its base character.
        if (Rune.DecodeFromUtf16(element.AsSpan(), out var rune, out _) != OperationStatus.Done)
            return false;
        int v = rune.Value;
        return v is
            >= 0x3005 and <= 0x3007 // 々〆〇
            or >= 0x3021 and <= 0x3029 // 蘇州数字
            or >= 0x3038 and <= 0x303A // 蘇州数字の十・二十・三十
            or 0x30F6 // ヶ
            or >= 0x3400 and <= 0x4DBF // CJK統合漢字拡張A
            or >= 0x4E00 and <= 0x9FFF // CJK統合漢字
            or >= 0xF900 and <= 0xFAFF // CJK互換漢字
            or >= 0x20000 and <= 0x3FFFF; // 第2・第3面の漢字
    }

    /// <summary>
    /// Exactly one char in printable ASCII, 0x20 to 0x7E; the space counts as half-width.
    /// </summary>
    public static bool IsHalfWidth(string element) =>
        element.Length == 1 && element[0] is >= (char)0x20 and < (char)0x7F;
}
