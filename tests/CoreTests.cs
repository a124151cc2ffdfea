using System;
using VolumetricExplosionFX.Api;
using VolumetricExplosionFX.Core;
using Xunit;

namespace VolumetricFXReconfigured.Tests
{
    public class WarmupTests
    {
        [Fact]
        public void RunCompletesOnFixedSeeds()
        {
            Warmup.Run();
            Warmup.Run();
        }
    }
}
