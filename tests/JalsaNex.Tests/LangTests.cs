using JalsaNex;
using Xunit;

[Collection("ProgramData")]
public class LangTests
{
    [Fact]
    public void EnglishSwitchIsSavedAndTakesEffectOnNextStart()
    {
        try
        {
            Assert.True(Lang.Set("en"));
            Lang.Init();
            Assert.Equal("Collected data", Lang.T("Собираемые данные"));
            Assert.Equal("Текст без перевода", Lang.T("Текст без перевода"));
        }
        finally
        {
            Lang.Set("ru");
            Lang.Init();
        }
        Assert.Equal("Собираемые данные", Lang.T("Собираемые данные"));
    }
}
