/*
 * Keeps the signed-in cabinet's bank accounts and transactions in memory and saves every change
 * through StockageLocal, with one collection for each kind. Comptes and Transactions are the bound
 * collections. Transactions shows one account's entries, filtered from _toutesTransactions, the
 * full cabinet list that ChargerToutesTransactionsAsync reads once per cabinet and each write
 * method saves whole. Accounts are linked to clients found in ClientStore.Shared.Clients, so
 * loading clients first gives each account its Client. A failed write sets ErrorMessage and
 * returns false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LanmeZa.Models;

namespace LanmeZa.Services
{
    public sealed partial class BanqueStore : ObservableObject
    {
        /// <summary>
        /// Single shared instance; the private constructor stops any other from being created, so
        /// every page sees the same collections.
        /// </summary>
        public static BanqueStore Shared { get; } = new();

        const string CollectionComptes = "comptes_bancaires";
        const string CollectionTransactions = "transactions";

        public ObservableCollection<CompteBancaireSupabase> Comptes { get; } = new();
        public ObservableCollection<TransactionSupabase> Transactions { get; } = new();

        /// <summary>
        /// After ChargerTransactionsAsync runs, Transactions holds references to some of these same
        /// objects, so a change made through one list shows in the other.
        /// </summary>
        readonly List<TransactionSupabase> _toutesTransactions = new();

        /// <summary>
        /// The toolkit generates IsLoading and ErrorMessage from these fields, with change
        /// notifications for bound views.
        /// </summary>
        [ObservableProperty] private bool isLoading;
        [ObservableProperty] private string errorMessage;

        /// <summary>
        /// The cabinet whose full list has been read; later calls for the same cabinet reuse the copy
        /// in memory instead of reading again, and another one signed in reads its own.
        /// </summary>
        private string? _cabinetTransactions;

        private BanqueStore() { }

        // ==================== Comptes ====================

        public async Task ChargerComptesAsync()
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            // With no signed-in cabinet, Comptes and ErrorMessage are left as they were.
            if (string.IsNullOrEmpty(cabinetId))
                return;

            IsLoading = true;
            ErrorMessage = null;

            try
            {
                var comptes = await StockageLocal.LireAsync<CompteBancaireSupabase>(cabinetId, CollectionComptes);

                foreach (var compte in comptes)
                {
                    // Client stays null when ClientStore has not loaded that client or when
                    // ClientId matches none.
                    compte.Client = ClientStore.Shared.Clients
                        .FirstOrDefault(cl => cl.Id == compte.ClientId);
                }

                Comptes.Clear();
                // A null bank name sorts as an empty string, so those accounts come first.
                foreach (var compte in comptes.OrderBy(c => c.Banque ?? ""))
                    Comptes.Add(compte);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Erreur de chargement: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task<bool> EnregistrerComptesAsync()
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            if (string.IsNullOrEmpty(cabinetId))
            {
                ErrorMessage = "Cabinet introuvable";
                return false;
            }

            try
            {
                // A snapshot of the whole collection replaces what comptes_bancaires held.
                await StockageLocal.EcrireAsync(
                    cabinetId,
                    CollectionComptes,
                    Comptes.ToList());
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Erreur d'enregistrement: " + ex.Message;
                return false;
            }
        }

        public async Task<bool> AjouterCompteAsync(
            string banque,
            string numero,
            string iban,
            string bic,
            double solde,
            string clientId)
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            // A blank bank name or a missing cabinet rejects the account before anything is added
            // or written.
            if (string.IsNullOrEmpty(cabinetId) || string.IsNullOrWhiteSpace(banque))
                return false;

            Comptes.Add(new CompteBancaireSupabase
            {
                Id = Guid.NewGuid().ToString(),
                CabinetId = cabinetId,
                ClientId = clientId,
                Banque = banque,
                Numero = numero,
                Iban = iban,
                Bic = bic,
                Solde = solde,
                Client = ClientStore.Shared.Clients.FirstOrDefault(c => c.Id == clientId)
            });
            // Re-sorting gives the order ChargerComptesAsync produces, so the new account lands in
            // its place.
            TrierComptes();

            return await EnregistrerComptesAsync();
        }

        public async Task<bool> SupprimerCompteAsync(string id)
        {
            var compte = Comptes.FirstOrDefault(c => c.Id == id);
            if (compte == null)
                return false;

            Comptes.Remove(compte);

            // Supprime aussi ses transactions
            await ChargerToutesTransactionsAsync();
            // The full list is loaded first so that the removal reaches every transaction of the
            // account before the list is saved, including those not on screen.
            _toutesTransactions.RemoveAll(t => t.CompteId == id);

            // The view is cleared only when it was showing the deleted account, so another
            // account's list stays as it is.
            if (Transactions.Any(t => t.CompteId == id))
                Transactions.Clear();

            var comptesOk = await EnregistrerComptesAsync();
            // Transactions are written only after the accounts were saved. A failed account write
            // returns false and leaves the transactions file alone.
            var txsOk = comptesOk && await EnregistrerTransactionsAsync();
            return comptesOk && txsOk;
        }

        private void TrierComptes()
        {
            // The list is rebuilt with Clear and Add so that bound views get ordinary collection
            // notifications.
            var tries = Comptes.OrderBy(c => c.Banque ?? "").ToList();
            Comptes.Clear();
            foreach (var c in tries) Comptes.Add(c);
        }

        // ==================== Transactions ====================

        private async Task ChargerToutesTransactionsAsync()
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            // A null field never equals a real cabinet id, so the first call reads. Example: after
            // cabinet "A" was read and "B" signs in, "A" differs from "B", so B's list replaces
            // A's.
            if (_cabinetTransactions == cabinetId)
                return;

            // Without a cabinet nothing is read, so the next call with one reads its list.
            if (string.IsNullOrEmpty(cabinetId))
                return;

            // A failed read throws to the caller and leaves _cabinetTransactions unchanged, so the
            // next call reads again.
            var transactions = await StockageLocal.LireAsync<TransactionSupabase>(
                cabinetId, CollectionTransactions);

            _toutesTransactions.Clear();
            _toutesTransactions.AddRange(transactions);
            _cabinetTransactions = cabinetId;
        }

        private async Task<bool> EnregistrerTransactionsAsync()
        {
            var cabinetId = AuthManager.Shared.CabinetId;
            if (string.IsNullOrEmpty(cabinetId))
            {
                ErrorMessage = "Cabinet introuvable";
                return false;
            }

            try
            {
                await StockageLocal.EcrireAsync(
                    cabinetId,
                    CollectionTransactions,
                    _toutesTransactions);
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Erreur d'enregistrement: " + ex.Message;
                return false;
            }
        }

        public async Task ChargerTransactionsAsync(string compteId)
        {
            IsLoading = true;
            ErrorMessage = null;

            try
            {
                await ChargerToutesTransactionsAsync();

                Transactions.Clear();
                // Descending order on the date string puts the latest entries first; a null date
                // counts as an empty string and lands last.
                foreach (var tx in _toutesTransactions
                    .Where(t => t.CompteId == compteId)
                    .OrderByDescending(t => t.Date ?? ""))
                {
                    Transactions.Add(tx);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Erreur de chargement: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        public async Task<bool> AjouterTransactionAsync(
            string compteId,
            string libelle,
            double montant,
            bool isDebit,
            DateTime date,
            bool pointee)
        {
            if (string.IsNullOrWhiteSpace(libelle))
                return false;

            await ChargerToutesTransactionsAsync();

            // The date is stored as a round-trip ("o") string, the shape that
            // ChargerTransactionsAsync sorts on.
            _toutesTransactions.Add(new TransactionSupabase
            {
                Id = Guid.NewGuid().ToString(),
                CompteId = compteId,
                Libelle = libelle,
                Montant = montant,
                IsDebit = isDebit,
                Date = date.ToString("o"),
                Pointee = pointee
            });

            // The balance changes only after the transaction is written, so a failed save leaves
            // Solde untouched.
            if (!await EnregistrerTransactionsAsync())
                return false;

            // Mise à jour du solde local du compte
            var compte = Comptes.FirstOrDefault(c => c.Id == compteId);
            if (compte != null)
            {
                // Example: with Solde 100 and montant 30, a debit gives 70 and a credit gives 130.
                compte.Solde += isDebit ? -montant : montant;
                if (!await EnregistrerComptesAsync())
                    return false;
            }

            // Reloading shows the new line in its date position for this account.
            await ChargerTransactionsAsync(compteId);
            return true;
        }

        public async Task<bool> TogglePointeeAsync(string transactionId, bool pointee)
        {
            await ChargerToutesTransactionsAsync();

            var trans = _toutesTransactions.FirstOrDefault(t => t.Id == transactionId);
            if (trans == null)
            {
                ErrorMessage = "Transaction introuvable";
                return false;
            }

            // The previous value is kept so that memory can be restored if the write fails.
            var avant = trans.Pointee;
            trans.Pointee = pointee;

            // Met aussi à jour la vue courante
            var affichee = Transactions.FirstOrDefault(t => t.Id == transactionId);
            // This is often the same object as trans; setting it again is harmless and covers the
            // case where it is not.
            if (affichee != null)
                affichee.Pointee = pointee;

            if (await EnregistrerTransactionsAsync())
                return true;
            // Not written: memory goes back to what the file holds, so the page shows that.
            trans.Pointee = avant;
            if (affichee != null)
                affichee.Pointee = avant;
            return false;
        }
    }
}
