/*
 * Checks VenteCaisseModel.Recalculer on one 10 000 sale for each payment mode, with and without a
 * partial amount, asserting the cash, Wave, owed amount and colour it derives.
 */
using Xunit;

namespace RenvoNor.Tests
{
    public class CaisseModelsTests
    {
        [Fact]
        public void Recalculer_RepartitEspecesWaveEtResteDuSelonLeMode()
        {
            // Mode, partial amount, expected cash, Wave, owed and colour, for a 10 000 FCFA sale.
            var cas = new (string Mode, decimal? Partiel, decimal Paye, decimal Wave, decimal Reste, string Couleur)[]
            {
                ("PAYÉ", null, 10000, 0, 0, "#10B981"),
                ("NON PAYÉ", null, 0, 0, 10000, "#EF4444"),
                ("NON PAYÉ", 4000, 4000, 0, 6000, "#EF4444"),
                ("PAYÉ À MOITIER", 4000, 4000, 0, 6000, "#EF4444"),
                ("PAYÉ À MOITIER", 12000, 12000, 0, 0, "#EF4444"),
                ("PAYÉ À MOITIER SUR WAVE", 4000, 0, 4000, 6000, "#EF4444"),
                ("PAYÉ SUR WAVE", null, 0, 10000, 0, "#3B82F6"),
                ("PAYÉ UNE PARTIE SUR WAVE", 4000, 6000, 4000, 0, "#10B981"),
                ("", 4000, 0, 0, 10000, "#111827"),
            };

            foreach (var c in cas)
            {
                // An empty mode leaves the whole sale owed. With PAYÉ UNE PARTIE SUR WAVE, the
                // 4000 partial goes to Wave and the other 6000 to cash.
                var vente = new VenteCaisseModel { MontantTotal = 10000, ModePaiement = c.Mode, MontantPartiel = c.Partiel };
                vente.Recalculer();

                // The four values are compared as one tuple, and the message prints the actual
                // values, so a failure names its case.
                Assert.True((c.Paye, c.Wave, c.Reste, c.Couleur) == (vente.PayeEffectif, vente.WaveEffectif, vente.ResteDu, vente.CouleurPaiement),
                    $"{c.Mode} / {c.Partiel}: {vente.PayeEffectif} {vente.WaveEffectif} {vente.ResteDu} {vente.CouleurPaiement}");
            }
        }
    }
}
