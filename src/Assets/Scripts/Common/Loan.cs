/*
 * Loan terms stored as a Unity asset. Every repayment figure is computed on demand from Amount,
 * Rate and the installment counts rather than stored. OneRate splits principal plus interest
 * evenly across InstallmentsAmount. PayedSum multiplies it by InstallmentPaid, and Payed compares
 * that against ToPay.
 */
using System.Collections.Generic;
using System;
using System.ComponentModel;
using UnityEngine;

namespace Assets.Scripts.Loans
{
    [CreateAssetMenu(menuName = "Loan")]
    public class Loan : ScriptableObject, INotifyPropertyChanged
    {
        public float Amount;
        public float Rate;
        public int InstallmentsAmount;
        public int InstallmentPaid;
        /// <summary>
        /// NonSerialized, so this list is not saved with the asset and starts empty each time the
        /// object is created or loaded.
        /// </summary>
        [NonSerialized]
        public List<Installment> PayedInstallments = new List<Installment>();
        public class Installment
        {
            public float Date { get; set; }
            public float Amount { get; set; }
            public float Interest { get; set; }
            public float Sum { get { return Amount + Interest; } }
        }
        public float GetRate
        {
            get
            {
                return Rate;
            }
        }
        public bool Payed
        {
            get
            {
                // Only ToPay carries TrainingFactor.ReduceLoansFactor. For example, a factor of
                // 0.9 with 10 installments makes Payed true once 9 are paid, because 9/10 of the
                // total already reaches 0.9 of it.
                return PayedSum >= ToPay;
            }
        }
        public float ToPay
        {
            get
            {
                return Amount * (GetRate + 1) * TrainingFactor.ReduceLoansFactor;
            }
        }
        public float PayedSum
        {
            get
            {
                float ret = OneRate * InstallmentPaid;

                return ret;
            }
        }
        public float OneRate
        {


            get
            {
                return Amount* (GetRate + 1) / InstallmentsAmount;

            }
        }
        public float NextInstallment
        {
            get
            {

                // Example: Amount 1000, Rate 0.1 and 10 installments give OneRate 110. After 9 are
                // paid the rest is 1100 - 990 = 110, and Math.Min keeps the final payment from
                // exceeding what remains.
                float rest = Amount * (GetRate + 1) - InstallmentPaid * OneRate;
                rest = Math.Min(OneRate, rest);
                return rest;

            }
        }

        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
