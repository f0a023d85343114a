/*
 * Calls Lang directly: texts are looked up by key with arguments in the selected language, falling
 * back to the key itself. It also covers duration rounding, modifier key names and bolding of
 * Hangul runs. The shared xUnit collection keeps these tests from running in parallel with others
 * that change the same language state.
 */
using UnityEngine;
using Xunit;

namespace FarmHand.Tests;

[Collection("in process")]
public class LangTests
{
    [Fact]
    public void TextsAreInTheChosenLanguageWithTheirArgs()
    {
        InProcess.Language(UiLanguage.English);
        Assert.Equal("Planted 4 - not enough Carrot seeds", Lang.T("planted_short", 4, "Carrot seeds"));
        Assert.Equal("spacing 1.25 m", Lang.T("spacing", 1.25f));
        Assert.Equal("no_such_key", Lang.T("no_such_key"));
        InProcess.Language(UiLanguage.Korean);
        Assert.Equal("작물 5개 수확", Lang.T("harvested", 5));
        // Auto resolves to English here.
        InProcess.Language(UiLanguage.Auto);
        Assert.Equal("Harvested 5 crops", Lang.T("harvested", 5));
    }

    [Fact]
    public void DurationsRoundUpToSecondsMinutesOrHours()
    {
        InProcess.Language(UiLanguage.English);
        // 45.2 rounds up to 46 and 59.5 to 60, still in seconds. From 60 on, minutes round up, so
        // 90 gives 2 min and 3601 gives 1 h 1 min.
        Assert.Equal("46 s", Lang.Duration(45.2));
        Assert.Equal("60 s", Lang.Duration(59.5));
        Assert.Equal("1 min", Lang.Duration(60));
        Assert.Equal("2 min", Lang.Duration(90));
        Assert.Equal("1 h 0 min", Lang.Duration(3600));
        Assert.Equal("1 h 1 min", Lang.Duration(3601));
    }

    [Fact]
    public void KeyNamesDropTheSideOfModifiers()
    {
        Assert.Equal("Alt", Lang.KeyName(KeyCode.RightAlt));
        Assert.Equal("Ctrl", Lang.KeyName(KeyCode.LeftControl));
        Assert.Equal("Shift", Lang.KeyName(KeyCode.RightShift));
        Assert.Equal("F6", Lang.KeyName(KeyCode.F6));
    }

    [Fact]
    public void BoldHangulWrapsEachRunAndEscapesTags()
    {
        Assert.Equal("", Lang.BoldHangul(null));
        Assert.Equal("", Lang.BoldHangul(""));
        Assert.Equal("FarmHand <b>설정</b>", Lang.BoldHangul("FarmHand 설정"));
        Assert.Equal("<b>농사</b> <b>모드</b>", Lang.BoldHangul("농사 모드"));
        // The '<' after the Hangul run is wrapped in noparse so it cannot start a rich-text tag.
        Assert.Equal("<b>가</b><noparse><</noparse>b", Lang.BoldHangul("가<b"));
    }
}
