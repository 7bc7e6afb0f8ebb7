/*
 * Loads mod asset bundles from the streaming-assets mods folder and registers the plants,
 * buildings, machines and resources they contain. When bIsFreeGame is set, Init asks SteamHelper
 * to load mods. LoadModsToAssetsBundles raises bModsLoading and hands LoadMods to UnityDispatcher;
 * LoadMods clears the flag when done. Loaded bundles stay in AssetBundles until UnloadAssets
 * releases them.
 */
using Assets.Scripts.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ModsManager : UnitySingleton<ModsManager>
{
    public static bool bIsFreeGame = false;
    public static bool bModsLoading = false;

    public List<AssetBundle> AssetBundles = new List<AssetBundle>();

    public Dictionary<PlantMod, Plant> Plants;


    public static bool bIsFirstTime = true;
    public override void Init()
    {
        if (bIsFreeGame)
        {
            // The waiting flag mirrors whether SteamHelper reports itself initialized.
            SteamHelper.bWaitingForLoadingMods = SteamHelper.Initialized;
            SteamHelper.LoadMods();
        }
        base.Init();
    }

    public void LoadModsToAssetsBundles()
    {
        if (bIsFreeGame)
        {
            ModsManager.bModsLoading = true;
            UnityDispatcher.Invoke((Action)(() =>
    {
        LoadMods();
    }));
        }
        
    }

    public void UnloadAssets()
    {
        if (AssetBundles == null)
        {
            return;
        }
        
        // Unload(false) frees the bundle data but leaves objects already loaded from it alive.
        foreach (AssetBundle obj in AssetBundles)
        {
            if (obj != null)
                obj.Unload(false);
        }
        this.AssetBundles.Clear();

    }

    private void LoadMods()
    {
        Debug.Log("loaded mods");
        ModsManager.bModsLoading = true;

        Plants = new Dictionary<PlantMod, Plant>();
        string path = Application.streamingAssetsPath + "/mods/";
        string[] assets = Directory.GetFiles(path);

        foreach (string str in assets)
        {
            string ext = Path.GetExtension(str);
            // Known non-bundle file types are skipped; every other file is tried as a bundle.
            if (ext == ".meta" || ext == ".zip" || ext == ".manifest" || ext == ".unitypackage" || ext == ".txt")
                continue;

            AssetBundle assets1 = AssetBundle.LoadFromFile(str);
            // A failed load still adds a null entry, which UnloadAssets skips.
            AssetBundles.Add(assets1);
            if (assets1 != null)
            {

                // Plants are built in a first pass over all assets, before buildings, machines and
                // resources in a second pass.
                UnityEngine.Object[] assests2 = assets1.LoadAllAssets();
                foreach (UnityEngine.Object obj in assests2)
                {
                    GameObject isMachine = obj as GameObject;
                    if (isMachine != null)
                    {
                        PlantMod seed = isMachine.GetComponent<PlantMod>();
                        if (seed != null)
                        {
                            Plant p = Plant.MakeFromMod(seed, isMachine);
                            // Dictionary.Add throws if the same PlantMod key is added twice.
                            Plants.Add(seed, p);
                        }
                    }
                }
                foreach (UnityEngine.Object obj in assests2)
                {
                    GameObject isMachine = obj as GameObject;
                    if (isMachine != null)
                    {
                        BuildingMod building = isMachine.GetComponent<BuildingMod>();
                        if (building != null)
                        {
                            Building.MakeFromMod(building, isMachine);
                        }
                        MachineMod machineMod = isMachine.GetComponent<MachineMod>();
                        if (machineMod != null)
                        {
                            Machine.MakeFromMod(machineMod, isMachine);
                        }
                        ResourceMod ResourceMod = isMachine.GetComponent<ResourceMod>();
                        if (ResourceMod != null)
                        {
                            Resource.MakeFromMod(ResourceMod, isMachine);
                        }
                    }
                }


            }

        }
        foreach (KeyValuePair<PlantMod, Plant> kvp in Plants)
        {
            PlantMod mod = kvp.Key;
            Plant plant = kvp.Value;
            // Links each mod plant to its product by case-insensitive display-name match. With no
            // match, Product is set to null.
            plant.Product = GameManager.FoliageResources.FirstOrDefault((FoliageResource item) => item.DisplayName.ToLower() == mod.ProductResource.ToLower());
        }
        // Plants is emptied here, so GetPlant's fallbacks only find mod plants while a load is
        // still filling it.
        Plants.Clear();
        if(ActionsMenu.Instance != null)
        {
            ActionsMenu.Instance.Refresh();
        }
        bModsLoading = false;
    }

    /// <summary>
    /// Checks the plants of seed resources by product display name first, then mod plants by object
    /// name, then by ProductResource. Returns null if nothing matches.
    /// </summary>
    public Plant GetPlant(string name)
    {
        Plant product = GameManager.SeedResources.Select((SeedResource item) => item.Plant).FirstOrDefault((Plant item) => item.Product.DisplayName == name);
        if (product == null && Plants != null)
        {
            foreach (KeyValuePair<PlantMod, Plant> kvp in Plants)
            {
                PlantMod mod = kvp.Key;
                Plant plant = kvp.Value;
                if (plant.name == name)
                {
                    product = Plants[mod];
                    break;
                }
            }
        }
        if (product == null && Plants != null)
        {
            PlantMod mod = Plants.Keys.FirstOrDefault<PlantMod>((PlantMod item) => item.ProductResource == name);
            if (mod != null)
            {
                product = Plants[mod];
            }
        }
        return product;
    }

    public void RemoveModsFile()
    {
      
    }

}
