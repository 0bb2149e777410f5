/*
 * Checks that the mod's assembly embeds all eight crack and two wizz sounds as resources under the
 * names the mod loads.
 */
using NearMissCrack;
using Xunit;

namespace Tests;

public class SoundTests
{
    [Fact]
    public void TheTenSoundsAreEmbeddedUnderTheNamesThatTheModReads()
    {
        var names = typeof(Mod).Assembly.GetManifestResourceNames();
        for (var i = 1; i <= 8; i++) Assert.Contains($"NearMissCrack.JsrsCrack{i}.pcm", names);
        Assert.Contains("NearMissCrack.JsrsWizz1.pcm", names);
        Assert.Contains("NearMissCrack.JsrsWizz3.pcm", names);
    }
}
