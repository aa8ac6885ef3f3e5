namespace WordPeek.Tests;

public class DictTests
{
    [Fact]
    public void Lookup_GivesKnownKanjiOnceInOrderUpToMax()
    {
        var (found, total) = Dict.Shared.Lookup("学校の先生が学んだ國語。ABC 日本", 12);
        // Kana, Latin, the repeated 学 and kanji that the data doesn't hold (語, the Korean form 國) are passed over.
        Assert.Equal(new[] { "学", "校", "先", "生", "日", "本" }, found.Select(k => k.J));
        Assert.Equal(6, total);

        var (cut, all) = Dict.Shared.Lookup("一二三四五六七八九十", 4);
        Assert.Equal(new[] { "一", "二", "三", "四" }, cut.Select(k => k.J));
        Assert.Equal(10, all);

        Assert.Empty(Dict.Shared.Lookup("ひらがなだけ", 12).found);
    }

    [Fact]
    public void CharacterOutsideTheBmpIsOneKanji()
    {
        var (found, total) = Dict.Shared.Lookup("𠮟る", 12);
        Assert.Equal("𠮟", Assert.Single(found).J);
        Assert.Equal(1, total);
        Assert.Equal("20b9f", Dict.CodePointHex("𠮟"));
        Assert.Equal("5b66", Dict.CodePointHex("学"));
    }
}
