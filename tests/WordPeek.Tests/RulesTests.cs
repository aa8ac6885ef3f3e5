namespace WordPeek.Tests;

public class RulesTests
{
    [Fact]
    public void NoSpaceScript_JoinsJapaneseScriptsOnly()
    {
        foreach (var c in "あア漢ー々。｢ｱ") Assert.True(Jp.NoSpaceScript(c), c.ToString());
        foreach (var c in "a1 한,") Assert.False(Jp.NoSpaceScript(c), c.ToString());
    }

    [Fact]
    public void FirstSection_TakesOnlyThisVersionsNotes()
    {
        Assert.Equal("- 빨라졌어요\n- 고쳤어요",
            Updater.FirstSection("# 1.2\n### 이번 버전\n- 빨라졌어요\n- 고쳤어요\n\n### 지난 버전\n- 옛일"));
        Assert.Equal("", Updater.FirstSection("- 제목 없는 노트"));
        var longNotes = Updater.FirstSection("### 이번 버전\n" + new string('가', 800));
        Assert.Equal(new string('가', 700) + " …", longNotes);
    }
}
