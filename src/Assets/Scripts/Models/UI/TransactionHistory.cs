/*
 * Records one wallet transaction, read-only once built, with a serializable Model for saving; each
 * class copies every field from the other, and the FormatParams array reference is shared, not
 * duplicated.
 */
using System;
using I2.Loc;

namespace Assets.Scripts.Models
{
	public class TransactionHistory
	{
		public float Time { get; private set; }

		public string Name { get; private set; }

		public float Amount { get; private set; }

		/// <summary>
		/// Balance before this transaction; Amount is negative for payments and positive for
		/// income.
		/// </summary>
		public float SaldoBefore { get; private set; }

		public float Volume { get; private set; }

		public string[] FormatParams { get; private set; }

		public string Localized
		{
			get
			{
				// Name is translated as a term, giving an empty string if it has none. Each format
				// parameter is translated when it is a term and inserted unchanged otherwise, then
				// filled into the translated text with string.Format.
				string termTranslation = LocalizationManager.GetTermTranslation(Name);
				if (termTranslation == null)
				{
					return string.Empty;
				}
				if (FormatParams != null)
				{
					string[] array = new string[FormatParams.Length];
					for (int i = 0; i < array.Length; i++)
					{
						string termTranslation2 = LocalizationManager.GetTermTranslation(FormatParams[i]);
						if (termTranslation2 != null)
						{
							array[i] = LocalizationManager.GetTermTranslation(FormatParams[i]);
						}
						else
						{
							array[i] = FormatParams[i];
						}
					}
					return string.Format(termTranslation, array);
				}
				return termTranslation;
			}
		}

		public TransactionHistory(string name, float saldoBefore, float amount, float time, float volume, string[] formatP = null)
		{
			FormatParams = formatP;
			Name = name;
			SaldoBefore = saldoBefore;
			Amount = amount;
			Time = time;
			Volume = volume;
		}

		public TransactionHistory(Model model)
		{
			Time = model.Time;
			Name = model.Name;
			Amount = model.Amount;
			SaldoBefore = model.SaldoBefore;
			FormatParams = model.FormatParams;
			Volume = model.Volume;
		}

		[Serializable]
		public class Model
		{
			public float Time;

			public string Name;

			public float Amount;

			public float SaldoBefore;

			public float Volume;

			public string[] FormatParams;

			public Model()
			{
			}

			public Model(TransactionHistory transactionHistory)
			{
				Time = transactionHistory.Time;
				Name = transactionHistory.Name;
				Amount = transactionHistory.Amount;
				SaldoBefore = transactionHistory.SaldoBefore;
				FormatParams = transactionHistory.FormatParams;
				Volume = transactionHistory.Volume;
			}
		}
	}
}
