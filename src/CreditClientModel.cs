/*
 * Holds one client credit entry for display, with amounts as decimals plus read-only text versions
 * formatted as whole numbers followed by "FCFA".
 */
namespace RenvoNor
{
    public class CreditClientModel
    {
        public int Id { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public decimal MontantTotal { get; set; }
        public string MontantTotalStr => $"{MontantTotal:N0} FCFA";
        public decimal MontantPartiel { get; set; }
        public string ModePaiement { get; set; } = string.Empty;
        public decimal ResteDu { get; set; }
        public string ResteDuStr => $"{ResteDu:N0} FCFA";
    }
}
