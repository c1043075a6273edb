/*
 * Plain supplier record holding contact details and a flag marking the main supplier.
 */
namespace RenvoNor
{
    public class FournisseurModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
        public bool EstPrincipal { get; set; }
    }
}
