/*
 * Holds one product's row in the daily stock statement, with its quantities and their display
 * text.
 */
namespace RenvoNor
{
    public class PointStockModel
    {
        public int ProduitId { get; set; }
        public string NomProduit { get; set; } = string.Empty;
        public decimal StockDepart { get; set; }
        public decimal Entrees { get; set; }
        public decimal StockFinal { get; set; }

        public string StockDepartStr => StockDepart.ToString("N0");
        /// <summary>
        /// Positive entries show with a plus, so 12 shows as "+12".
        /// </summary>
        public string EntreesStr => Entrees > 0 ? "+" + Entrees.ToString("N0") : "0";
        public string StockFinalStr => StockFinal.ToString("N0");
    }
}
