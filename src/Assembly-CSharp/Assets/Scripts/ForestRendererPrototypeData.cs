/*
 * Turns a tree prototype's BillboardRenderer into data for instanced billboard drawing. Extraction
 * reads the billboard asset's size and per-image texture rectangles, turning each rectangle into
 * four UV corners. It builds a material from a shader found by name, using the billboard's main
 * and bump textures. The quad mesh from ForestRenderer.Instance becomes the only LOD mesh, and
 * SetMaterialBillProps uploads the corners as vector arrays.
 */
using System.Collections.Generic;
using Assets.Scripts.Foliage;
using UnityEngine;

public class ForestRendererPrototypeData
{
    public Collider[] Colliders;
    public List<MeshRenderer> LodRenderers;
    public List<Mesh> LodMesh;
    public List<Material[]> LodMaterials;
    public BillboardRenderer Billboard;
    public GameObject TreePrototype;

    /// <summary>
    /// Billboard width, height and bottom, with w set to 1 once extraction succeeds.
    /// </summary>
    private Vector4 size;

    /// <summary>
    /// The first image's four UV corners, used for the horizontal quad.
    /// </summary>
    private Vector2[] horzBillboardUVs;
    /// <summary>
    /// Four UV corners per billboard image, in image order.
    /// </summary>
    private Vector2[] vertBillboardUVs;

    public void ExtractTreePrototypeData()
    {
        LodMesh = new List<Mesh>();
        LodMaterials = new List<Material[]>();


        var bill = TreePrototype.GetComponentInChildren<BillboardRenderer>();
        // Without a BillboardRenderer the method stops here, leaving both LOD lists empty and
        // making no material.
        if (bill == null)
            return;
        var billbaordAsset = bill.billboard;

        // The Vector3 converts to a Vector4 with w 0; w becomes 1 after the UV loop.
        size = new Vector3(billbaordAsset.width, billbaordAsset.height, billbaordAsset.bottom);

        var imageCoords = billbaordAsset.GetImageTexCoords();

        vertBillboardUVs = new Vector2[imageCoords.Length * 4];
        horzBillboardUVs = new Vector2[4];

        var a = 0;
        var j = 0;
        for (var i = 0; i < imageCoords.Length; i++, j += 4)
        {
            var c = imageCoords[i];

            // Always walks the first image's corners like the negative-w branch, whatever the sign
            // of w.
            if (i == 0)
            {

                horzBillboardUVs[0] = new Vector2(c.x, c.y);
                horzBillboardUVs[1] = new Vector2(c.x, c.y) + new Vector2(0, Mathf.Abs(c.w));
                horzBillboardUVs[2] = new Vector2(c.x, c.y) + new Vector2(-c.z, Mathf.Abs(c.w));
                horzBillboardUVs[3] = new Vector2(c.x, c.y) + new Vector2(-c.z, 0);
            }

            // A negative w walks up by |w| and then left by z; otherwise right by z, then up by w.
            // For example, (0.5, 0.25, 0.25, 0.5) gives (0.5,0.25), (0.75,0.25), (0.75,0.75),
            // (0.5,0.75).
            if (c.w < 0.0f)
            {
                vertBillboardUVs[a] = new Vector2(c.x, c.y);
                vertBillboardUVs[a + 1] = new Vector2(c.x, c.y) + new Vector2(0, Mathf.Abs(c.w));
                vertBillboardUVs[a + 2] = new Vector2(c.x, c.y) + new Vector2(-c.z, Mathf.Abs(c.w));
                vertBillboardUVs[a + 3] = new Vector2(c.x, c.y) + new Vector2(-c.z, 0);
            }
            else
            {
                vertBillboardUVs[a] = new Vector2(c.x, c.y);
                vertBillboardUVs[a + 1] = new Vector2(c.x, c.y) + new Vector2(c.z, 0);
                vertBillboardUVs[a + 2] = new Vector2(c.x, c.y) + new Vector2(c.z, c.w);
                vertBillboardUVs[a + 3] = new Vector2(c.x, c.y) + new Vector2(0, c.w);
            }

            a += 4;
        }

        size.w = 1;

        var m = new Material(Shader.Find("Critias/Nature/SpeedTree Billboard Master"));
        m.SetTexture("_MainTex", bill.sharedMaterial.GetTexture("_MainTex"));
        m.SetTexture("_BumpMap", bill.sharedMaterial.GetTexture("_BumpMap"));
        m.SetVector("_Size", size);
        m.enableInstancing = true;
        LodMesh.Add(ForestRenderer.Instance.QuadObject.GetComponent<MeshFilter>().sharedMesh);
        LodMaterials.Add(new Material[] { m });
        SetMaterialBillProps(this, m);

    }

    /// <summary>
    /// t[q] holds the four x values of image q and r[q] holds the four y values. It reads the first
    /// 8 images, so vertBillboardUVs needs at least 32 entries.
    /// </summary>
    public static void SetMaterialBillProps(ForestRendererPrototypeData data, Material m)
    {
        var src = data.vertBillboardUVs;
        var t = new Vector4[8];
        var r = new Vector4[8];
        for (var q = 0; q < 8; q++)
        {
            t[q].x = src[4 * q].x;
            t[q].y = src[4 * q + 1].x;
            t[q].z = src[4 * q + 2].x;
            t[q].w = src[4 * q + 3].x;

            r[q].x = src[4 * q].y;
            r[q].y = src[4 * q + 1].y;
            r[q].z = src[4 * q + 2].y;
            r[q].w = src[4 * q + 3].y;
        }

        m.SetVectorArray("_UVVert_U", t);
        m.SetVectorArray("_UVVert_V", r);

        src = data.horzBillboardUVs;
        // Runs once, reusing t[0] and r[0] to carry the horizontal quad's corners.
        for (var q = 0; q < 1; q++)
        {
            t[q].x = src[4 * q].x;
            t[q].y = src[4 * q + 1].x;
            t[q].z = src[4 * q + 2].x;
            t[q].w = src[4 * q + 3].x;

            r[q].x = src[4 * q].y;
            r[q].y = src[4 * q + 1].y;
            r[q].z = src[4 * q + 2].y;
            r[q].w = src[4 * q + 3].y;
        }

        m.SetVector("_UVHorz_U", t[0]);
        m.SetVector("_UVHorz_V", r[0]);
    }
}
