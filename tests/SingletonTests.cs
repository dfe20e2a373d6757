/*
 * Checks that uzSingleton gives one shared instance for a type with only a private constructor,
 * and throws uzException for a type with a public one.
 */
using Xunit;

namespace velririo.Tests
{
    public class SingletonTests
    {
        class Hidden { private Hidden() {} }
        class Open { public Open() {} }

        [Fact]
        public void InstanceIsOnePerTypeAndNeedsANonPublicConstructor()
        {
            Assert.NotNull(uzSingleton<Hidden>.Instance);
            Assert.Same(uzSingleton<Hidden>.Instance, uzSingleton<Hidden>.Instance);
            Assert.Throws<uzException>(() => uzSingleton<Open>.Instance);
        }
    }
}
