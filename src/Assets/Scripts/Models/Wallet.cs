/*
 * Keeps the player's cash and a log of transactions. Pay and Sell skip a zero price, append a
 * TransactionHistory with the balance before the change and the signed amount, then change Cash,
 * whose setter passes the difference to CashChanged. Taken loans are stored with the game time
 * they were taken, and Recalculate, called by the time manager on each month change, charges one
 * installment per unpaid loan. Static helpers compute service prices, and Load rebuilds state from
 * a saved Model.
 */
using Assets.Scripts.AI;
using Assets.Scripts.Loans;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Scripts.Models
{
	public partial class Wallet : MonoBehaviour
	{
		public static Wallet Instance;

		[SerializeField]
		private float _cash;

		private List<TransactionHistory> _history = new List<TransactionHistory>();

		private Dictionary<Loan, float> _takenLoans = new Dictionary<Loan, float>();

		/// <summary>
		/// Receives the change in cash, not the new balance.
		/// </summary>
		public Action<float> CashChanged;

		/// <summary>
		/// Paused game time stands still, so each transaction while paused adds 0.01 more: three
		/// payments at GameTime 500 get 500.01, 500.02 and 500.03, keeping their order in
		/// GetHistory.
		/// </summary>
		private float timeScalePauseHelper;

		public List<string> WatchedResourcesList;

		public float StartCash { get; private set; }

		public float Cash
		{
			get
			{
				return _cash;
			}
			set
			{
				float num = value - _cash;
				// Changes within float.Epsilon notify no one; each change leaving cash below zero
				// calls the achievement helper.
				if (Math.Abs(num) > float.Epsilon)
				{
					_cash = value;
					if (CashChanged != null)
					{
						CashChanged(num);
					}
					if (_cash < 0f)
					{
						SteamHelper.AchievementSet("achievement29");
					}
				}
			}
		}

		public Dictionary<Loan, float> TakenLoans => _takenLoans;

		public Loan[] AllAvailableLoans => GameManager.Loans;

		private void Awake()
		{
			Instance = this;
		}

		private void OnDestroy()
		{
			Instance = null;
		}

		public List<TransactionHistory> GetHistory()
		{
			return _history;
		}

		public void Start()
		{
			Cash = 1000000f;
			StartCash = Cash;
		}

		public bool HaveBalance(float amount)
		{
			return Cash >= amount;
		}

		public void Pay(string name, float price, float volume = 1f, params string[] formatP)
		{
			// With Cash 1000, paying 200 logs balance 1000 and amount -200, leaving 800.
			if (!(price == 0f))
			{
				float num = TimeManager.Instance.GameTime;
				if (Time.timeScale == 0f)
				{
					timeScalePauseHelper += 0.01f;
				}
				else
				{
					timeScalePauseHelper = 0f;
				}
				num += timeScalePauseHelper;
				_history.Add(new TransactionHistory(name, Cash, 0f - price, num, volume, formatP));
				Cash -= price;
				if (OwnersBuildingModal.Instance != null)
				{
					OwnersBuildingModal.Instance.RefreshEconomy();
				}
			}
		}

		public void Sell(string name, float price, float volume = 1f)
		{
			if (!(price == 0f))
			{
				float num = TimeManager.Instance.GameTime;
				if (Time.timeScale == 0f)
				{
					timeScalePauseHelper += 0.01f;
				}
				else
				{
					timeScalePauseHelper = 0f;
				}
				num += timeScalePauseHelper;
				_history.Add(new TransactionHistory(name, Cash, price, num, volume));
				Cash += price;
				if (OwnersBuildingModal.Instance != null)
				{
					OwnersBuildingModal.Instance.RefreshEconomy();
				}
			}
		}

		public void Income(string name, float amount)
		{
			Sell(name, amount);
		}

		public void TakeLoan(Loan loan)
		{
			// The stored loan is a new copy with the same amount, rate and installment count, so
			// installments are counted on it.
			Income("Loan", loan.Amount);
			_takenLoans.Add(new Loan
			{
				Amount = (loan.Amount),
				Rate = (loan.Rate),
				InstallmentsAmount = (loan.InstallmentsAmount)
			}, TimeManager.Instance.GameTime);
			Assets.Scripts.Contracts.ContractsManager.Instance.OnTakeALoan();
		}

		public bool HasTakenALoan(Loan loan)
		{
			// Loans are matched only by amount.
			return TakenLoans.Keys.Any((Loan item) => item.Amount == loan.Amount);
		}

		public void Recalculate()
		{
			foreach (KeyValuePair<Loan, float> item in from item in TakenLoans
				where !item.Key.Payed
				select item)
			{
				// Each unpaid loan is charged one installment per call.
				float oneRate = item.Key.OneRate;
				item.Key.InstallmentPaid++;
				Pay("WALLET.Pay.LoanInstallment", oneRate);
			}
		}

		public static float VetPrice(int animalsCount, Animal animal)
		{
			if (animal == null)
			{
				return 0f;
			}
			// Four animals at base price 100 cost 4 * 100 * 0.5 + 100 = 300, capped at 500 and
			// rounded.
			float num = Mathf.Min((float)animalsCount * (float)animal.BasePrice * 0.5f + 100f, 500f);
			return Mathf.Round(num);
		}

		public static float LovePrice(int animalsCount, Animal animal)
		{
			// Base price 100 with four animals gives 50 + 40 = 90.
			return Mathf.Round((float)animal.BasePrice * 0.5f + (float)animalsCount * (float)animal.BasePrice * 0.1f);
		}

		public static float AutoInseminatorPrice(AnimalsBuilding b)
		{
			float num = (float)b.GetPrice / 4f;
			// A quarter of the price rounded up to a whole hundred: 1250 gives 312.5, then 400.
			return Mathf.Ceil(num / 100f) * 100f;
		}

		public static float TrainPrice(float currentLevel)
		{
			return (currentLevel + 1f) * 1000f;
		}

		public List<TransactionHistory> GetHistory(bool incomes = true, bool outcomes = true)
		{
			// Zero amounts are kept whatever the flags; results are sorted newest first.
			return (from item in _history
				where (item.Amount < 0f && outcomes) || (item.Amount > 0f && incomes) || item.Amount == 0f
				select item).OrderByDescending((TransactionHistory item) => item.Time).ToList();
		}

		public static int MechanicPrice(Machine m)
		{
			// Price 50000 at durability 0.5 gives 500 * 1.5 = 750; at 0.1 tripling gives 500 * 1.9
			// * 3 = 2850, truncated to an integer.
			float num = (float)m.GetPrice / 100f * (2f - m.CurrentDurability);
			if (m.CurrentDurability <= 0.1f)
			{
				num *= 3f;
			}
			return (int)num;
		}

		public static int MachineRenovationPrice(Machine m)
		{
			return MechanicPrice(m) / 2;
		}

		public void Load(Model model)
		{
			Cash = model.Cash;
			StartCash = model.StartCash;
			_history = (from th in model.TransactionsHistory
				select new TransactionHistory(th)).ToList();
			if (model.WatchedResourcesArray != null)
			{
				WatchedResourcesList = model.WatchedResourcesArray.ToList();
			}
			if (TopBar.Instance != null)
			{
				TopBar.Instance.SetChooseResource(WatchedResourcesList);
			}
			// Without loan data the current loans stay; otherwise they are rebuilt from the
			// available loan templates matched by amount, dropping amounts with no template.
			if (model.TakenLoans == null)
			{
				return;
			}
			TakenLoans.Clear();
			LoanSaveData[] takenLoans = model.TakenLoans;
			for (int i = 0; i < takenLoans.Length; i++)
			{
				LoanSaveData takenLoan = takenLoans[i];
				Loan loan = AllAvailableLoans.FirstOrDefault((Loan item) => item.Amount == takenLoan.Amount);
				if (loan != null)
				{
					Loan item2 = ScriptableObject.CreateInstance<Loan>();
					item2.Amount = loan.Amount;
					item2.Rate = loan.Rate;
					item2.InstallmentsAmount = loan.InstallmentsAmount;
					item2.InstallmentPaid = takenLoan.InstallmentPaid;
					if (takenLoan.Installments != null)
					{
						// Counts from an Installments array are added to InstallmentPaid before
						// the array is emptied.
						item2.InstallmentPaid += takenLoan.Installments.Length;
						Array.Clear(takenLoan.Installments, 0, takenLoan.Installments.Length);
					}
					if (!TakenLoans.ContainsKey(item2))
					{
						TakenLoans.Add(item2, takenLoan.Date);
					}
				}
			}
		}
	}
}
