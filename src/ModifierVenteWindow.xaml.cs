/*
 * Edits the lines of an existing sale in a window and writes them back with stock adjusted. The
 * constructor loads the product catalogue for the picker and the sale's current lines into
 * ListeLignes, which the grid shows. Adding a line, removing one or editing a quantity changes
 * only that in-memory list and refreshes the displayed total. Nothing reaches the database until
 * the save button. The save runs one transaction that returns the old quantities to stock,
 * replaces the sale's lines with ListeLignes, takes the new quantities out of stock and rewrites
 * the sale total.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RenvoNor
{
    public partial class ModifierVenteWindow : Window
    {
        /// <summary>
        /// Id of the sale being edited; every query and update in this window is filtered by it.
        /// </summary>
        private int _venteId;
        /// <summary>
        /// Working copy of the sale's lines; the grid is bound to it and the save writes exactly
        /// its rows.
        /// </summary>
        public ObservableCollection<LigneModifiableModel> ListeLignes { get; set; } = new ObservableCollection<LigneModifiableModel>();
        public ObservableCollection<ProduitChoixModel> ListeProduitsDisponibles { get; set; } = new ObservableCollection<ProduitChoixModel>();

        public ModifierVenteWindow(int venteId)
        {
            InitializeComponent();
            _venteId = venteId;
            // The grid is bound to this same collection instance, so later adds and removes reach
            // the grid through the collection's change notifications.
            dgLignesModifiables.ItemsSource = ListeLignes;
            
            ChargerProduitsDisponibles();
            ChargerLignesVente();
            // Runs after the lines are loaded, so the first total shown is the sum of the stored
            // line amounts.
            RecalculerTotal();
        }

        /// <summary>
        /// Fills the product picker with every row of Produits; a NULL PrixVente becomes 0, so such
        /// a product is added with a zero line amount.
        /// </summary>
        private void ChargerProduitsDisponibles()
        {
            ListeProduitsDisponibles.Clear();
            using (var connection = DatabaseHelper.GetConnection())
            {
                connection.Open();
                using (var cmd = new SqliteCommand("SELECT Id, Nom, PrixVente FROM Produits", connection))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeProduitsDisponibles.Add(new ProduitChoixModel
                            {
                                Id = reader.GetInt32(0),
                                Nom = reader.GetString(1),
                                PrixVente = !reader.IsDBNull(2) ? reader.GetDecimal(2) : 0
                            });
                        }
                    }
                }
            }
            cbProduits.ItemsSource = ListeProduitsDisponibles;
        }

        /// <summary>
        /// Loads the sale's stored lines with their saved unit price and amount, not the product's
        /// current price; the inner join drops any line whose product row no longer exists.
        /// </summary>
        private void ChargerLignesVente()
        {
            ListeLignes.Clear();
            using (var connection = DatabaseHelper.GetConnection())
            {
                connection.Open();
                using (var cmd = new SqliteCommand(@"
                    SELECT lv.ProduitId, p.Nom, lv.Quantite, lv.PrixUnitaire, lv.Montant 
                    FROM LignesVente lv 
                    JOIN Produits p ON lv.ProduitId = p.Id 
                    WHERE lv.VenteId = @vid", connection))
                {
                    cmd.Parameters.AddWithValue("@vid", _venteId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ListeLignes.Add(new LigneModifiableModel
                            {
                                ProduitId = reader.GetInt32(0),
                                NomProduit = reader.GetString(1),
                                Quantite = reader.GetDecimal(2),
                                PrixVente = reader.GetDecimal(3),
                                Montant = reader.GetDecimal(4)
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands the raw text of a row's quantity box to that line's model, then re-sums every
        /// line's Montant for the total.
        /// </summary>
        private void TxtQuantiteLigne_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.DataContext is LigneModifiableModel ligne)
            {
                ligne.QuantiteStr = tb.Text;
                RecalculerTotal();
            }
        }

        /// <summary>
        /// Removes the clicked line from the working list only; its stock comes back at save time,
        /// because the old lines are re-read from the database there.
        /// </summary>
        private void BtnSupprimerLigne_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is LigneModifiableModel ligne)
            {
                ListeLignes.Remove(ligne);
                RecalculerTotal();
            }
        }

        private void BtnAjouterLigne_Click(object sender, RoutedEventArgs e)
        {
            if (cbProduits.SelectedItem is ProduitChoixModel prod)
            {
                // A comma becomes a dot and the text is parsed with the invariant culture, so
                // "2,5" and "2.5" both give 2.5; null text parses as 0, which, like any negative
                // value, fails the qte > 0 test and shows the warning.
                if (decimal.TryParse(txtQuantiteAjout.Text?.Replace(',', '.') ?? "0", System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal qte) && qte > 0)
                {
                    // Vérifier si le produit existe déjà dans la liste
                    var existing = ListeLignes.FirstOrDefault(l => l.ProduitId == prod.Id);
                    // Adding a product already in the list raises that line's quantity instead of
                    // creating a second line for the same ProduitId.
                    if (existing != null)
                    {
                        existing.Quantite += qte;
                    }
                    else
                    {
                        ListeLignes.Add(new LigneModifiableModel
                        {
                            ProduitId = prod.Id,
                            NomProduit = prod.Nom,
                            Quantite = qte,
                            PrixVente = prod.PrixVente,
                            Montant = qte * prod.PrixVente
                        });
                    }
                    RecalculerTotal();
                }
                else
                {
                    MessageBox.Show("Veuillez entrer une quantité valide (ex: 0.5, 1, 2.5).", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un produit.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Sums Montant over all lines; the "0" format drops the decimals with rounding, so 1250.75
        /// shows as "1251 FCFA".
        /// </summary>
        private void RecalculerTotal()
        {
            decimal total = 0;
            foreach (var ligne in ListeLignes)
            {
                total += ligne.Montant;
            }
            txtNouveauTotal.Text = $"{total:0} FCFA";
        }

        private void BtnEnregistrerModifications_Click(object sender, RoutedEventArgs e)
        {
            // A sale left with no lines is refused before any database work.
            if (ListeLignes.Count == 0)
            {
                MessageBox.Show("Une vente doit contenir au moins un produit.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using (var connection = DatabaseHelper.GetConnection())
                {
                    connection.Open();
                    // All stock and line changes share this transaction, so a failure at any step
                    // leaves stock, lines and total as they were before the save.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // 1. Restaurer les quantités des produits précédents dans le stock
                            using (var getOldCmd = new SqliteCommand("SELECT ProduitId, Quantite FROM LignesVente WHERE VenteId = @vid", connection, transaction))
                            {
                                getOldCmd.Parameters.AddWithValue("@vid", _venteId);
                                using (var reader = getOldCmd.ExecuteReader())
                                {
                                    // Each old line puts its quantity back; with an old quantity
                                    // of 3 and a new one of 5 for a product, stock goes +3 here
                                    // and −5 in step 3, a net change of −2.
                                    while (reader.Read())
                                    {
                                        int pid = reader.GetInt32(0);
                                        decimal qty = reader.GetDecimal(1);
                                        using (var restockCmd = new SqliteCommand("UPDATE Produits SET Stock = Stock + @qty WHERE Id = @pid", connection, transaction))
                                        {
                                            restockCmd.Parameters.AddWithValue("@qty", qty);
                                            restockCmd.Parameters.AddWithValue("@pid", pid);
                                            restockCmd.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }

                            // 2. Supprimer les anciennes lignes de vente
                            using (var deleteLinesCmd = new SqliteCommand("DELETE FROM LignesVente WHERE VenteId = @vid", connection, transaction))
                            {
                                // The old lines must be read before this delete, since they are
                                // the only record of what to put back in stock.
                                deleteLinesCmd.Parameters.AddWithValue("@vid", _venteId);
                                deleteLinesCmd.ExecuteNonQuery();
                            }

                            // The stored total is re-summed from the lines being saved rather than
                            // taken from the displayed text.
                            decimal nouveauTotal = 0;

                            // 3. Insérer les nouvelles lignes et déduire les nouveaux articles du stock
                            foreach (var ligne in ListeLignes)
                            {
                                using (var insertLineCmd = new SqliteCommand(@"INSERT INTO LignesVente (VenteId, ProduitId, Quantite, PrixUnitaire, Montant) VALUES (@vid, @pid, @q, @pu, @m)", connection, transaction))
                                {
                                    insertLineCmd.Parameters.AddWithValue("@vid", _venteId);
                                    insertLineCmd.Parameters.AddWithValue("@pid", ligne.ProduitId);
                                    insertLineCmd.Parameters.AddWithValue("@q", ligne.Quantite);
                                    insertLineCmd.Parameters.AddWithValue("@pu", ligne.PrixVente);
                                    // Montant is stored exactly as the line model holds it, so the
                                    // saved line amounts and the sale total computed below agree.
                                    insertLineCmd.Parameters.AddWithValue("@m", ligne.Montant);
                                    insertLineCmd.ExecuteNonQuery();
                                }

                                using (var stockCmd = new SqliteCommand("UPDATE Produits SET Stock = Stock - @qty WHERE Id = @pid", connection, transaction))
                                {
                                    stockCmd.Parameters.AddWithValue("@qty", ligne.Quantite);
                                    stockCmd.Parameters.AddWithValue("@pid", ligne.ProduitId);
                                    stockCmd.ExecuteNonQuery();
                                }

                                nouveauTotal += ligne.Montant;
                            }

                            // 4. Mettre à jour le montant total de la Vente
                            using (var updateVenteCmd = new SqliteCommand("UPDATE Ventes SET MontantTotal = @total WHERE Id = @vid", connection, transaction))
                            {
                                updateVenteCmd.Parameters.AddWithValue("@total", nouveauTotal);
                                updateVenteCmd.Parameters.AddWithValue("@vid", _venteId);
                                updateVenteCmd.ExecuteNonQuery();
                            }

                            // Commit comes before the success message and DialogResult, so the
                            // caller sees true only once the changes are written.
                            transaction.Commit();
                            MessageBox.Show("Vente modifiée avec succès et stocks réajustés !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
                            DialogResult = true;
                            Close();
                        }
                        catch (Exception ex)
                        {
                            // Undoes every step taken inside the transaction so far and keeps the
                            // window open with the user's edits still in the list.
                            transaction.Rollback();
                            MessageBox.Show("Erreur interne : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the inner block, such as opening the connection or
                // starting the transaction.
                MessageBox.Show("Erreur de connexion : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            // Closes without writing; since edits live only in ListeLignes, nothing is saved and
            // DialogResult is left unset.
            this.Close();
        }
    }
}
