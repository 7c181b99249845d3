using StrideVfxForge.Core;

namespace StrideVfxForge.Core.Tests;

public class RuntimeTests
{
    [Fact]
    public void PlayTickStopAndUnknownIdWithoutAnEngineHost()
    {
        var vfx = new VfxController();
        vfx.RegisterRange(BuiltInEffectCatalog.CreateDefaultEffects());
        string? rejected = null;
        vfx.SpawnRejected += (id, reason) => rejected = id + ": " + reason;

        // Plays until its duration has passed, then retires on its own.
        var nova = vfx.Play("hero.frost.nova", new VfxVec3(0, 0, 0));
        Assert.True(nova.IsAlive);
        vfx.Tick(3.1f);
        Assert.True(nova.IsAlive);
        vfx.Tick(0.2f);
        Assert.False(nova.IsAlive);

        // A fading stop keeps the instance for its fade, then removes it.
        var ward = vfx.Play("hero.aegis.ward", new VfxVec3(1, 0, 0));
        Assert.True(ward.Stop(VfxStopMode.FadeOut, 0.5f));
        vfx.Tick(0.25f);
        Assert.True(ward.IsAlive);
        vfx.Tick(0.3f);
        Assert.False(ward.IsAlive);

        // An unknown id gets no handle and a reported reason.
        var unknown = vfx.Play("no.such.effect", new VfxVec3(0, 0, 0));
        Assert.False(unknown.IsValid);
        Assert.Equal("no.such.effect: Effect 'no.such.effect' is not registered.", rejected);
    }
}
