namespace WordPeek;

/// <summary>Character classes of Japanese text.</summary>
public static class Jp
{
    /// <summary>
    /// True for the scripts written without spaces between words: kana, kanji, their
    /// punctuation, the prolonged-sound and iteration marks, and halfwidth katakana. OCR returns
    /// such text split into words, which must join again without a space.
    /// </summary>
    public static bool NoSpaceScript(char c) => c is
        >= '\u3000' and <= '\u303F'      // CJK punctuation, 々 〆 〃
        or >= '\u3040' and <= '\u30FF'   // hiragana, katakana, ー, ゝ ゞ ヽ ヾ
        or >= '\u31F0' and <= '\u31FF'   // small katakana for Ainu
        or >= '\u3400' and <= '\u4DBF'   // kanji, extension A
        or >= '\u4E00' and <= '\u9FFF'   // kanji
        or >= '\uF900' and <= '\uFAFF'   // compatibility kanji
        or >= '\uFF01' and <= '\uFF9F';  // fullwidth punctuation and forms, halfwidth katakana
}
