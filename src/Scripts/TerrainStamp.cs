/*
 * Marks a box-shaped area on the terrain and applies it as a road or field. In the editor the
 * object's position is kept snapped to a grid. Use clears details inside the collider's bounds and
 * paints a texture chosen by Type. For field types it also reshapes the terrain height inside the
 * same area.
 */
using UnityEngine;

[ExecuteInEditMode]
public class TerrainStamp : MonoBehaviour
{
    public BoxCollider Collider;
    public float Snap = 1;
    public TerrainStampType Type;

    private Vector3 _prevSize;

    void Update()
    {
        if (Collider == null)
        {
            Collider = gameObject.GetComponent<BoxCollider>();
        }

        // A Snap of zero or less turns snapping off. Otherwise each axis is rounded to the nearest
        // multiple: Snap 2 moves x 3.4 to 4 (3.4 / 2 = 1.7, rounded to 2, times 2).
        if (Snap > 0)
        {
            Vector3 v = transform.position;
            v = new Vector3(Mathf.Round(v.x / Snap)* Snap, Mathf.Round(v.y / Snap) * Snap, Mathf.Round(v.z / Snap) * Snap);
            transform.position = v;
        }
    }

    public void Use(Vector3 relative)
    {
        string textureHere = string.Empty;
        // Details are cleared before the type check, so a Type with no texture still loses its
        // details before returning at default.
        TerrainGenerator.ClearDetails(Collider.bounds.min - relative, Collider.bounds.max - relative);

        switch (Type)
        {
            case TerrainStampType.Road_Asphalt:
                textureHere = "AsphaltRoad";
                break;
            case TerrainStampType.Road_Paved:
                textureHere = "PavedRoad";
                break;
            case TerrainStampType.Road_Dirt:
                textureHere = "DirtRoad";
                break;
            case TerrainStampType.Field_Cultivated:
                textureHere = "FieldCultivated1";
                break;
            case TerrainStampType.Field_Plowed:
                // Plowed furrows follow the box's proportions: a box narrower in x than in z gets
                // FieldHorizontal1, any other gets FieldVertical1.
                if (Collider.bounds.size.x < Collider.bounds.size.z)
                    textureHere = "FieldHorizontal1";
                else
                    textureHere = "FieldVertical1"; break;
            default:
                return;
        }

        TerrainGenerator.PaintSelection(Collider.bounds.min - relative, Collider.bounds.max - relative, textureHere, 1);

        switch (Type)
        {
            case TerrainStampType.Field_Cultivated:
            case TerrainStampType.Field_Plowed:
                // The height callback lowers points whose x or z equals 0 or 1 by 0.005 and raises
                // every other point by 0.003.
                TerrainGenerator.ChangeTerrain(Collider.bounds.min - relative, Collider.bounds.max - relative, (v3) =>
                {
                    if (v3.x == 0 || v3.x == 1 || v3.z == 0 || v3.z == 1)
                    {
                        return v3.y - 0.005f;
                    }
                    return v3.y + 0.003f;
                });

                break;

            default:
                break;
        }
    }
}
