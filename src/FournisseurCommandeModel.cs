/*
 * Pairs a supplier's integer Id with a name that defaults to empty.
 */
namespace RenvoNor
{
    public class FournisseurCommandeModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
    }
}
