// Set-up through the player's path: buildings and fields placed on the terrain by the mouse, as the selectors read it.
// The owned plot of a new free game spans x, z 668..867; the master road runs along z = 768.
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Models;
using UnityEngine;
using UnityEngine.UI;

namespace FarmManager.Tests
{
    public static class Farm
    {
        // The point of the terrain under (x, z), where the selectors' ray meets it.
        public static Vector3 Ground(float x, float z)
        {
            // The ray is cast from 500 m up and reaches 1000 m down, against the Terrain layer
            // only. If it misses, the point is taken at height 0.
            return Physics.Raycast(new Vector3(x, 500f, z), Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask("Terrain")) ? hit.point : new Vector3(x, 0f, z);
        }

        public static void PointAt(float x, float z)
        {
            Input.mousePosition = Camera.main.WorldToScreenPoint(Ground(x, z));
        }

        public static void Click(float x, float z)
        {
            PointAt(x, z);
            // The frames let the game read the pointer before the press and after the release.
            Game.Frames(2);
            Input.PressMouseButton(0);
            Game.Frames(1);
            Input.ReleaseMouseButton(0);
            Game.Frames(2);
        }

        // The build list's handler for the building (or, fromList, its item pressed in the build menu), then clicks on
        // the terrain at the position, or near it where the selector finds it invalid (slope, water); built at once
        // unless immediate is false. Null if not placed.
        public static Building Build(string buildingName, Vector3 position, bool immediate = true, bool fromList = false)
        {
            // This sets a global flag that stays set after the call, for every later build.
            Game.Console(immediate ? "buildimmediate 1" : "buildimmediate 0");
            Building prefab = GameManager.Buildings.First(b => b.Name == buildingName);
            var before = Placed<Building>();
            if (fromList)
            {
                PressListItem(prefab);
            }
            else
            {
                UiManager.Instance.Building(prefab.gameObject);
            }
            Building built = null;
            // The steps give a 5 by 5 grid 8 m apart, reaching 16 m each way, tried from the
            // centre outward. For example, i = 7 gives (x − 8, z + 8).
            int[] steps = { 0, 1, -1, 2, -2 };
            for (int i = 0; i < 25 && built == null; i++)
            {
                Click(position.x + steps[i % 5] * 8f, position.z + steps[i / 5] * 8f);
                // The new building is found as the one that was not placed before the click.
                built = Placed<Building>().Except(before).FirstOrDefault();
            }
            if (built == null)
            {
                // If no spot was accepted, Escape leaves placement so the next action starts from
                // a clear state.
                FarmHost.Host.Key("Escape");
            }
            else if (immediate)
            {
                // Even with build-immediate on, the build finishes over frames, so this waits up
                // to 30 s.
                Game.RunUntil(() => !built.IsBeingBuilt, 30f);
            }
            return built;
        }

        // A button of the actions menu pressed.
        public static void Press(string button)
        {
            ActionsMenu.Instance.transform.Find(button).GetComponent<Button>().OnPointerClick(null);
        }

        // The build menu's toggle, then each group's filter in turn until its list shows the building's icon; that item
        // is pressed (a disabled one does nothing), else the filter is turned off again. The owner's house, in no list:
        // the owner's button, then the Build of the message that there is no house.
        static void PressListItem(Building prefab)
        {
            if (prefab is Assets.Scripts.Buildings.OwnersBuilding)
            {
                Press("OwnersBuildingActionButton");
                MessagesManager.Instance.ButtonBuild.OnPointerClick(null);
                return;
            }
            ActionsMenu menu = ActionsMenu.Instance;
            menu.BuildActionButton.OnPointerClick(null);
            Game.Frames(5);
            foreach (Toggle filter in menu.buldingsFilter.GetComponentsInChildren<Toggle>())
            {
                filter.OnPointerClick(null);
                Game.Frames(15);
                // The item is matched by its small icon, since the list holds buttons without
                // names.
                Button item = menu.BuildingsList.GetComponentsInChildren<Button>().FirstOrDefault(b => b.transform.Find("Icon").GetComponent<Image>().sprite == prefab.GetIconSmall);
                if (item != null)
                {
                    item.OnPointerClick(null);
                    return;
                }
                // The filter is turned off again, so the next group's filter is the only one on.
                filter.OnPointerClick(null);
                Game.Frames(15);
            }
        }

        // F1, then a drag over the area from its lower-left corner; the selector is put away after. Null if refused.
        public static Field NewField(Vector3 center, float sizeX, float sizeZ)
        {
            var before = Placed<Field>();
            FarmHost.Host.Key("F1");
            // The corner is rounded, then moved to the middle of its cell. For example, a centre
            // of 740 and a size of 20 give 730.5, and the drag ends at 749.5.
            float x = Mathf.Round(center.x - sizeX / 2f) + 0.5f;
            float z = Mathf.Round(center.z - sizeZ / 2f) + 0.5f;
            PointAt(x, z);
            Game.Frames(2);
            Input.PressMouseButton(0);
            Game.Frames(1);
            PointAt(x + sizeX - 1f, z + sizeZ - 1f);
            Game.Frames(2);
            Input.ReleaseMouseButton(0);
            Game.Frames(2);
            // Escape puts the field selector away, so later clicks do not start another field.
            FarmHost.Host.Key("Escape");
            return Placed<Field>().Except(before).FirstOrDefault();
        }

        static T[] Placed<T>() where T : Component
        {
            return GameManager.UserObjectsRoot.GetComponentsInChildren<T>();
        }
    }
}
