/*
 * Serializable snapshot of a wallet: cash, start cash, transactions as TransactionHistory.Model,
 * watched resources, and each taken loan reduced to amount, date taken and installments paid.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Assets.Scripts.Models
{
	public partial class Wallet
	{
		[Serializable]
		public class Model
		{
			public float Cash;

			public float StartCash;

			public TransactionHistory.Model[] TransactionsHistory;

			public string[] WatchedResourcesArray;

			/// <summary>
			/// Optional so data without it still deserializes; Wallet.Load then keeps the current
			/// loans.
			/// </summary>
			[OptionalField]
			public LoanSaveData[] TakenLoans;

			public Model()
			{
			}

			public Model(Wallet wallet)
			{
				Cash = wallet.Cash;
				StartCash = wallet.StartCash;
				TransactionsHistory = (from th in wallet._history
					select new TransactionHistory.Model(th)).ToArray();
				WatchedResourcesArray = wallet.WatchedResourcesList.ToArray();
				TakenLoans = (from item in wallet.TakenLoans
					select new LoanSaveData
					{
						Amount = item.Key.Amount,
						Date = item.Value,
						InstallmentPaid = item.Key.InstallmentPaid
					}).ToArray();
			}
		}
	}
}
