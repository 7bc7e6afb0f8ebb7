/*
 * Pairs a machine with an offered price and durability; selling pays 90% of Price to the wallet,
 * and GetPrice scales Price by the negotiation factor.
 */
using Assets.Scripts.Machines;
using UnityEngine;

public class MarketMachine
{
    public Machine Machine;
    public float Price;

    public float OverridenDurability;

    public MarketMachine(Machine machine, float price, float durability)
    {
        Machine = machine;
        Price = price;
        OverridenDurability = durability;
    }

    public void Sell()
    {
        GameManager.Wallet.Sell("MACHINE." + Machine.Name, Price * 0.9f, 1f);
        Machine.Sell();
    }

    public float GetPrice => Price * TrainingFactor.NegotiationMachineFactor;
}
