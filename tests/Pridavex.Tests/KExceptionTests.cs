using System;
using Pridavex.SB.ServerInclude;
using Xunit;

namespace Pridavex.Tests
{
    public class KExceptionTests
    {
        [Fact]
        public void MessageChainsKeepOnlyKExceptionsOrAll()
        {
            Exception chain = new KException("outer", new InvalidOperationException("middle", new KException("inner")));

            Assert.Equal("outer\ninner\n", KException.GetKusmMessages(chain));
            Assert.Equal("outer\nmiddle\ninner\n", KException.GetNestedMessages(chain));
            Assert.Equal(string.Empty, KException.GetKusmMessages(null));
        }

        [Fact]
        public void PaletteHasSeventeenColorsInOrderAndIsACopy()
        {
            K_COLORS[] colors = KColors.GetPridavexColors();

            Assert.Equal(17, colors.Length);
            Assert.Equal(K_COLORS.K_BLUE, colors[0]);
            Assert.Equal(K_COLORS.K_GRASS, colors[16]);
            colors[0] = K_COLORS.K_PINK;
            Assert.Equal(K_COLORS.K_BLUE, KColors.GetPridavexColors()[0]);
        }
    }
}
