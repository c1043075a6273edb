/*
 * Plain data classes for users and for user login sessions, with string defaults so that no
 * property starts out null.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using System.Windows.Threading;
using System.Text.Json;

namespace RenvoNor
{
    public class UtilisateurModel
    {
        public int Id { get; set; }
        public string Nom { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
    }

    /// <summary>
    /// Connection date, times and duration are all held as preformatted text rather than as date or
    /// time values.
    /// </summary>
    public class SessionLogModel
    {
        public int Id { get; set; }
        public string NomUtilisateur { get; set; } = string.Empty;
        public string DateConnexion { get; set; } = string.Empty;
        public string HeureConnexion { get; set; } = string.Empty;
        public string HeureDeconnexion { get; set; } = string.Empty;
        public string DureeSession { get; set; } = string.Empty;
    }
}
