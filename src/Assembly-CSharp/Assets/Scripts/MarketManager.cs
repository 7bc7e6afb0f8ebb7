/*
 * Keeps a price history per resource plus a randomized list of machine offers. Each game day
 * reported by TimeManager adds one price to every history. Because _days starts at -7, the first
 * AddResources call generates seven days of history. The machine list is rebuilt on first access
 * and again after more than 30 market days. Histories are saved as ratios to their first price and
 * restored by display name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

public class MarketManager : MonoBehaviour
{
    public static MarketManager Instance { get; private set; }

    private Dictionary<Resource, Prices> _prices;
    private List<MarketMachine> _machines;

    public Dictionary<Resource, Prices> ResourcesPrices { get { return _prices; } }

    public int Days { get { return _days; } }

    private int _lastDaysMachinesRandomized;
    /// <summary>
    /// Lists every machine once at base price with factor 1, then adds 10 to 49 random extra
    /// offers. If the list was built on day 10, it is rebuilt on the first access at day 41 or
    /// later.
    /// </summary>
    public List<MarketMachine> Machines
    {
        get
        {
            var randomize = false;
            if (_machines == null)
            {
                _machines = new List<MarketMachine>();
                randomize = true;
            }

            if (_days - _lastDaysMachinesRandomized > 30)
                randomize = true;

            if (randomize)
            {
                _machines.Clear();
                for (var i = 0; i < GameManager.Machines.Count; i++)
                {
                    _machines.Add(new MarketMachine(GameManager.Machines[i], GameManager.Machines[i].GetPrice, 1));
                }

                var maxCount = UnityEngine.Random.Range(10, 50);
                var count = GameManager.Machines.Count();
                for (var i = 0; i < maxCount; i++)
                {
                    var index = UnityEngine.Random.Range(0, count);
                    var machine = GameManager.Machines[index];

                    var factor = UnityEngine.Random.Range(0.3f, 1f);
                    // Base price 1000, factor 0.5 and multiplier 0.8 give an offer of 400.
                    var price = machine.GetPrice * factor * UnityEngine.Random.Range(0.5f, 1.2f);

                    _machines.Add(new MarketMachine(machine, price, factor));
                }

                _lastDaysMachinesRandomized = _days;
            }


            return _machines;
        }
    }

    /// <summary>
    /// Last market day generated; stays negative until the initial history is built.
    /// </summary>
    private int _days = -7;
    private int _daysBack = 7;

    /// <summary>
    /// Calendar counter separate from market days; GetDay returns its day of the year.
    /// </summary>
    public DateTime testDateTime = new DateTime(2016, 3, 3);

    void Awake()
    {
        Instance = this;
        _prices = new Dictionary<Resource, Prices>();
    }

    void Start()
    {
        AddResourcesVoid();
    }

    public void AddResourcesVoid()
    {
        AddResources(_prices, GameManager.AllResources);
    }

    public void AddDay()
    {
        testDateTime = testDateTime.AddDays(1);
    }

    public float GetDay()
    {
        return testDateTime.Date.DayOfYear;
    }

    void Update()
    {
        // The cast truncates, so a partial day counts only once it is complete.
        int days = (int)TimeManager.TimeInDays(TimeManager.Instance.GameTime);

        // Catches up one market day per elapsed game day; for example, _days 3 and days 6 run
        // three market days. If game time goes back, nothing changes.
        if(days > _days)
        {
            var a = days - _days;
            for (var i = 0; i < a; i++)
            {
                AddMarketDay();
            }

            _days = days;
        }
    }

    /// <summary>
    /// Appends to each history a new price that the resource derives from its last one.
    /// </summary>
    public void AddMarketDay()
    {
        _days++;
        foreach (var key in _prices.Keys)
        {
            var prices = _prices[key];
            prices.AddPrice(key.GetNewDailyPrice(prices.LastPrice));
        }
    }

    /// <summary>
    /// Clears the table and adds each distinct resource at its initial base price, times the
    /// training factor for foliage and production resources.
    /// </summary>
    private void AddResources(Dictionary<Resource, Prices> destination, List<Resource> resources)
    {
        destination.Clear();
        foreach (var resource in resources)
        {
            if (destination.ContainsKey(resource))
                continue;


            if (resource.Type == ResourceModType.FertilizingResources)
            {
                destination.Add(resource, new Prices(resource.InitialBasePrice));
            }
            else if (resource.Type == ResourceModType.FoliageResources ||
                     resource.Type == ResourceModType.ProductionResource)
            {
                _prices.Add(resource, new Prices(resource.InitialBasePrice * TrainingFactor.ProductsAndCropsPriceFactor));
            }
            else
            {
                destination.Add(resource, new Prices(resource.InitialBasePrice));
            }
        }

        // Runs only while _days is negative, so only the first call builds history. Starting from
        // -7, it runs seven days and leaves eight prices per resource.
        while (_days < 0)
        {
            AddMarketDay();
        }
    }

    /// <summary>
    /// Appends seven generated prices whatever the current day; here only foliage resources get the
    /// training factor.
    /// </summary>
    public void AddResource(Resource resource)
    {
        if (_prices.ContainsKey(resource))
            return;

        if (resource.Type == ResourceModType.FertilizingResources)
        {
            _prices.Add(resource, new Prices(resource.InitialBasePrice));
        }
        else if (resource.Type == ResourceModType.FoliageResources)
        {
            _prices.Add(resource, new Prices(resource.InitialBasePrice * TrainingFactor.ProductsAndCropsPriceFactor));
        }
        else
        {
            _prices.Add(resource, new Prices(resource.InitialBasePrice));
        }

        for (var i = 0; i < _daysBack; i++)
        {
            var prices = _prices[resource];
            prices.AddPrice(resource.GetNewDailyPrice(prices.LastPrice));
        }
    }

    /// <summary>
    /// Matches by DisplayName, not by reference; returns null when no key has that name.
    /// </summary>
    public Prices GetPrices(Resource resource)
    {
        var entry =
            _prices.FirstOrDefault(item => item.Key.DisplayName == resource.DisplayName);

        if (entry.Key == null)
            return null;
        return entry.Value;
    }

    /// <summary>
    /// For example, a history of 10, 12, 9 is saved as 1, 1.2, 0.9; empty histories are skipped.
    /// </summary>
    public MarketSaveData GetModel()
    {
        var pricesArrays = new Dictionary<string, float[]>();
        foreach (var key in ResourcesPrices.Keys)
        {
            var p = ResourcesPrices[key];
            if (p != null && p.History.Count > 0)
            {
                var l = new List<float>();
                var firstValue = p.History[0];
                for (int i = 0; i < p.History.Count; i++)
                {
                    l.Add(p.History[i] / firstValue);
                }

                pricesArrays.Add(key.DisplayName, l.ToArray());
            }
        }


        return new MarketSaveData
        {
            Prices = pricesArrays
        };
    }

    /// <summary>
    /// Only names known to GameManager and already in the table are restored, each cleared before
    /// refilling.
    /// </summary>
    public void LoadData(MarketSaveData data)
    {
        if (data != null && data.Prices != null)
        {
            var i = 0;
            foreach (var key in data.Prices.Keys)
            {
                if (!GameManager.AllResourcesDictionary.ContainsKey(key))
                    continue;

                var resource = GameManager.AllResourcesDictionary[key];

                if (resource != null && ResourcesPrices.ContainsKey(resource))
                {
                    ResourcesPrices[resource].Clear();
                    // Below version 3 the values are absolute prices. Newer values are ratios
                    // scaled by the initial base price, so 1 and 1.2 with a base of 50 become 50
                    // and 60.
                    if (LogisticManager.Instance.ModelVersion < 3)
                    {
                        for (var j = 0; j < data.Prices[key].Length; j++)
                        {
                            ResourcesPrices[resource].AddPrice(data.Prices[key][j]);
                        }
                    }
                    else
                    {
                        var initPrice = resource.InitialBasePrice;
                        for (var j = 0; j < data.Prices[key].Length; j++)
                        {
                            ResourcesPrices[resource].AddPrice(data.Prices[key][j] * initPrice);
                        }
                    }
                }

                i++;
            }
        }
    }

    void OnDestroy()
    {
        Instance = null;
    }

    public class Prices
    {
        private List<float> _history;

        public Prices(float initialPrice)
        {
            _history = new List<float>();
            _history.Add(initialPrice);
        }

        public ReadOnlyCollection<float> History { get { return _history.AsReadOnly(); } }

        public float LastPrice
        {
            // Gives 0 for an empty history, as after Clear.
            get { return _history.Count == 0 ? 0 : _history[_history.Count - 1]; }
        }

        public void AddPrice(float price)
        {
            _history.Add(price);
        }

        public void Clear()
        {
            _history.Clear();
        }
    }
}
