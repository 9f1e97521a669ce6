using System.Globalization;
using IxvaTo.Common.Localization;

namespace LanriDor.Tests.Common;

public class LocalizationTests
{
    [Fact]
    public void LookupFallsBackToTheFallbackCultureAndFormatsArguments()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "en-US.json"), "{ \"Hello\": \"Hello {0}\", \"OnlyEnglish\": \"English\" }");
        File.WriteAllText(Path.Combine(folder, "fr.json"), "{ \"hello\": \"Bonjour {0}\" }");
        var engine = new JsonLocalizationEngine(folder, "en-US");

        // fr-CA has no file of its own: lookups go to fr, then to the en-US fallback.
        Localization.Initialize(engine.ForCulture(new CultureInfo("fr-CA")));

        Assert.Equal("Bonjour Ana", Localization.L._("Hello", "Ana"));
        Assert.Equal("English", Localization.Current["OnlyEnglish"]);
        // Keys match without regard to case: the file holds "hello", and both "Hello" and "HELLO"
        // find it.
        Assert.Equal("Bonjour {0}", Localization.Current["HELLO"]);
        // A key that no culture has reads as "[Missing]" and does not throw.
        Assert.Equal("[Missing]", Localization.Current["Missing"]);
    }
}
