/*
 * Holds one client record: an integer Id and three text fields that default to empty strings.
 */
namespace RenvoNor
{
    public class ClientModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
    }
}
