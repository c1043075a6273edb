/*
 * Holds one product's stock, alert threshold, crate data and selling price; EstEnAlerte is true
 * once Stock falls to or below StockAlerte.
 */
namespace RenvoNor
{
    public class ProduitModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public decimal Stock { get; set; }
        public decimal StockAlerte { get; set; }
        public string TypeCasier { get; set; } = string.Empty;
        public int QuantiteParCasier { get; set; } = 1;
        public decimal PrixVente { get; set; }

        public bool EstEnAlerte => Stock <= StockAlerte;
    }
}
