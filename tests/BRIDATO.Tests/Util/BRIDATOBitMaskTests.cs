/*
 * Checks the flag helpers on a small [Flags] enum. Set adds every bit of a combined mask through a
 * ref parameter, Unset clears only the given bit, and IsSet reports presence: from Lire, adding
 * Ecrire|Supprimer then removing Ecrire leaves Lire|Supprimer.
 */
using System;
using BRIDATO.Util;
using Xunit;

namespace BRIDATO.Tests.Util
{
    public class BRIDATOBitMaskTests
    {
        [Flags]
        private enum Droits
        {
            Lire = 1,
            Ecrire = 2,
            Supprimer = 4
        }

        [Fact]
        public void SetUnsetEtIsSet()
        {
            Droits droits = Droits.Lire;

            BRIDATOBitMask.Set(ref droits, Droits.Ecrire | Droits.Supprimer);
            Assert.Equal(Droits.Lire | Droits.Ecrire | Droits.Supprimer, droits);
            BRIDATOBitMask.Unset(ref droits, Droits.Ecrire);
            Assert.Equal(Droits.Lire | Droits.Supprimer, droits);
            Assert.True(BRIDATOBitMask.IsSet(droits, Droits.Supprimer));
            Assert.False(BRIDATOBitMask.IsSet(droits, Droits.Ecrire));
        }
    }
}
