/*
 * MonoBehaviour that only holds a public Building array, filled from the inspector or by other
 * code.
 */
using UnityEngine;

public class BuildingLoadingList : MonoBehaviour {

    public Building[] Objects;
}
