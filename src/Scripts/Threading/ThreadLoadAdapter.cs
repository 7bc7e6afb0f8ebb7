/*
 * Rebuilds a scene from save data in one coroutine, started once Data is set. It clears existing
 * objects and regenerates terrain from the saved seed. It then waits for the A* scan and loads the
 * saved objects and scenario. Finally it removes itself and hides the loading screen.
 */
using Assets.Scripts.Models;
using Assets.Scripts.Threading;
using System.Collections;
using UnityEngine;

namespace Assets.Scripts.Threading
{
    class ThreadLoadAdapter : MonoBehaviour
    {
        public SaveData Data { get; set; }

        Coroutine _loadingcoRoutine;

        void Awake()
        {
        }

        void Update()
        {
            // Checking the stored coroutine keeps Update from starting the load a second time.
            if (Data != null && _loadingcoRoutine == null)
            {
                _loadingcoRoutine = StartCoroutine(LoadingThread());
            }
        }

        IEnumerator LoadingThread()
        {
            LogisticManager.Instance.UnregisterAll();
            MonoBehaviourHelpers.RemoveAllChilds(GameManager.UserObjectsRoot.transform);

            // Waiting for the end of the frame gives the removals made above time to take effect
            // before the terrain is rebuilt.
            yield return new WaitForEndOfFrame();

            // The seed must be set before heights and splats are generated from it, and splats
            // come after heights.
            TerrainGenerator.SetSeed(Data.Terrain.Seed);
            TerrainGenerator.GeneratingHeight();
            TerrainGenerator.GeneratingSplats();

            TerrainGrid.Instance.ScanAstar();

            // Saved objects are loaded only after the A* scan reports completion.
            yield return new WaitUntil(() => { return TerrainGrid.Instance.AstarScaned; });

            yield return SavesManager.LoadObjectsMB(Data);

            Scenerio _loadingScenerio = SavesManager.LoadScenerio(Data);
            if (_loadingScenerio != null)
            {
                Scenerio sci = Instantiate(_loadingScenerio);
                yield return new WaitForEndOfFrame();
                sci.LoadModel(Data);
                sci.StartManualy = true;
            }

            // Destroy takes effect at the end of the frame, so the statements below still run in
            // this step.
            Destroy(gameObject);

            UnitySingleton<UiManager>.Instance.HideLoading();


            SavesManager.InitializedScene = true;

            LogisticManager.Instance.WaitAfterMasterRoad();

            yield return null;
        }
    }
}
