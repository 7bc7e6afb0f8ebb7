/*
 * Grows a foliage object from seedling size toward full size while its tint fades to white. It
 * also holds per-instance data and GPU-instanced renderers for hay and hay piles on a field. Hay
 * and HayPile each keep a random tint and a transform matrix built by Randomize. A renderer keeps
 * a list of them and packs their matrices and colors into compute buffers in UpdateBuffers. It
 * draws them all in one indirect call from NoMBUpdate, which its owner calls every frame, and
 * Destroy releases the buffers.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Farm Manager/Foliage")]
public class Foliage : MonoBehaviour {
    public float GrowingTime = 0.01f;
    public float Randomnes = 0.9f;
    public Color StartColor = new Color(0.5f, 1f, 0.5f);

    void Start() {
        // Each foliage object starts at one fifth of full size; Update reads the x scale back as
        // its growth value.
        transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
    }

    void Update() {
        var growing = transform.localScale.x;
        if (growing > 1)
            return;

        // The tint runs from StartColor at growth 0 to white at 1, e.g. growth 0.2 with the
        // default start color gives (0.6, 1, 0.6).
        var mr = GetComponentInChildren<MeshRenderer>();
        var color = Color.Lerp(StartColor, Color.white, growing);
        mr.material.SetColor("_Color", color);
        float h = growing + Time.deltaTime * GrowingTime * Random.value;
        // Eases toward 1 by a random fraction of the frame step: at growth 0.2, deltaTime 0.02,
        // GrowingTime 0.01 and Random.value 0.5 the factor is 0.0001 and growth becomes 0.20008.
        // Mathf.Lerp clamps its factor, so growth never passes 1.
        growing = Mathf.Lerp(growing, 1, Time.deltaTime * GrowingTime * Random.value);
        transform.localScale = new Vector3(growing, growing, growing);
    }

}

/// <summary>
/// Data for one loose hay instance; Amount must be set before Randomize because it widens the
/// scale.
/// </summary>
public class Hay {
    public float Amount;
    public bool WasProcessed;
    public Color color;
    public Vector3 position;
    public Matrix4x4 Matrix;

    public void Randomize(Color baseColor, Vector3 position) {
        // Hue 0.16 to 0.3, saturation up to 0.15 and value 0.8 to 1 give a pale yellow-green,
        // which the product with baseColor tints channel by channel.
        color = Random.ColorHSV(.16f, .3f, 0, .15f, .8f, 1);
        color = baseColor * color;
        Matrix = new Matrix4x4();
        // Random yaw in [-180, 180] degrees and a uniform scale of 1 to 2 plus Amount × 0.1, e.g.
        // Amount 5 gives 1.5 to 2.5.
        Matrix.SetTRS(position, Quaternion.AngleAxis(Random.value * 360 - 180f, Vector3.up), Vector3.one * (Random.value + 1 + Amount * 0.1f));
        this.position = position;
    }
}

/// <summary>
/// A hay pile instance stretched along a given direction rather than randomly turned.
/// </summary>
public class HayPile {
    public Resource Resource;
    public float Amount;
    public bool WasProcessed;
    public Color color;
    public Vector3 position;
    public Matrix4x4 Matrix;

    public void Randomize(Color baseColor, Vector3 position, Vector3 forward, float s) {
        var f = Quaternion.LookRotation(forward, Vector3.up);
        // r is forward turned 90° about the vertical axis, the pile's horizontal side direction.
        var r = Quaternion.AngleAxis(90, Vector3.up) * forward;
        // Scale is s along the side, 1.5 along forward and 1 up: for forward (0,0,1), r is
        // (1,0,0), so s = 2 gives (2, 1, 1.5). The absolute values keep every axis positive when
        // forward or r point the negative way.
        var sv = r.normalized * s + forward.normalized * 1.5f + Vector3.up;
        sv = new Vector3(Mathf.Abs(sv.x), Mathf.Abs(sv.y), Mathf.Abs(sv.z));
        color = Random.ColorHSV(.16f, .3f, 0, .15f, .8f, 1);
        color = baseColor * color;
        Matrix = new Matrix4x4();
        Matrix.SetTRS(position, f, sv);
        this.position = position;
    }
}

namespace Assets.Scripts.Fields {
    /// <summary>
    /// Instanced renderer for one field's hay piles. Mesh and the base material are static, so all
    /// instances share the HayPile prefab's mesh, while each gets its own material copy to bind its
    /// own buffers.
    /// </summary>
    public class HaypileRenderer {
        public static Mesh Mesh;
        public Field Field;
        public Bounds Bounds;
        public List<HayPile> go;
        private Material _material;
        private static Material _baseMaterial;
        private ComputeBuffer argsBuffer;
        private ComputeBuffer positionBuffer;
        private ComputeBuffer colorBuffer;
        private int layer;
        private uint[] args = new uint[5];

        public void SetData(MonoBehaviour fieldOrGlasshouse) {
            Field = fieldOrGlasshouse.GetComponent<Field>();
            layer = LayerMask.NameToLayer("Field");
            // Only the first call loads from GameManager.HayPile, so GameManager must be ready by
            // then.
            if (Mesh == null) {
                var HayPile = GameManager.HayPile;
                Mesh = HayPile.GetComponent<MeshFilter>().sharedMesh;
                _baseMaterial = HayPile.GetComponent<MeshRenderer>().sharedMaterial;
            }

            _material = new Material(_baseMaterial);
            go = new List<HayPile>();
        }

        private void UpdateColors() {
            if (colorBuffer != null)
                colorBuffer.Release();
            
            // Stride 16 bytes is one Color of four floats; a new buffer is made on each call, so
            // the old one is released first.
            colorBuffer = new ComputeBuffer(go.Count, 16);
            if (colorBuffer == null)
                return;

            var colors = new Color[go.Count];
            for (var i = 0; i < go.Count; i++) {
                colors[i] = go[i].color;
            }


            colorBuffer.SetData(colors);
            _material.SetBuffer("colorBuffer", colorBuffer);
        }

        public void UpdateBuffers() {
            // Nothing is uploaded for a missing field or one marked for destruction.
            if (Field == null || Field.DestroyThisField)
                return;

            var matrices = new Matrix4x4[go.Count];
            // With no piles, argsBuffer is cleared so NoMBUpdate draws nothing.
            if (matrices.Length == 0) {
                argsBuffer = null;
                return;
            }

            for (var i = 0; i < matrices.Length; i++) {
                matrices[i] = go[i].Matrix;
            }

            if (positionBuffer != null)
                positionBuffer.Release();

            // Stride 64 bytes is one Matrix4x4 of 16 floats; the shader reads positionBuffer by
            // instance index.
            positionBuffer = new ComputeBuffer(go.Count, 64);
            positionBuffer.SetData(matrices);
            _material.SetBuffer("positionBuffer", positionBuffer);

            // Indirect args are the index count of submesh 0 and the instance count, then start
            // index, base vertex and start instance left at 0. The args buffer is made once and
            // rewritten on each call.
            uint indexCount = Mesh != null ? Mesh.GetIndexCount(0) : 0;
            args[0] = indexCount;
            args[1] = (uint)go.Count;
            if (argsBuffer == null)
                argsBuffer = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
            argsBuffer.SetData(args);
            // Colors are rebuilt after the matrices so both buffers hold go.Count entries in the
            // same order.
            UpdateColors();
        }
        public void NoMBUpdate() {
            if (argsBuffer != null) {
                // Culled against the field's bounds on the Field layer; casts no shadows but
                // receives them.
                Graphics.DrawMeshInstancedIndirect(Mesh, 0, _material, Field.Bounds, argsBuffer, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, true, layer);
            }
        }

        public void Destroy() {
            if (go != null)
                go.Clear();

            if (argsBuffer != null) {
                argsBuffer.Release();
            }

            if (positionBuffer != null) {
                positionBuffer.Release();
            }

            if (colorBuffer != null) {
                colorBuffer.Release();
            }

        }
    }

    /// <summary>
    /// Same instanced scheme as HaypileRenderer, but for loose hay from GameManager.Hay; its static
    /// mesh and base material are separate from the pile renderer's.
    /// </summary>
    public class HayRenderer {
        public static Mesh Mesh;
        public Field Field;
        public Bounds Bounds;
        public List<Hay> go;
        private Material _material;
        private static Material _baseMaterial;
        private ComputeBuffer argsBuffer;
        private ComputeBuffer positionBuffer;
        private ComputeBuffer colorBuffer;
        private int layer;
        private uint[] args = new uint[5];

        public void SetData(MonoBehaviour fieldOrGlasshouse) {
            Field = fieldOrGlasshouse.GetComponent<Field>();
            layer = LayerMask.NameToLayer("Field");
            if (Mesh == null) {
                var hay = GameManager.Hay;
                Mesh = hay.GetComponent<MeshFilter>().sharedMesh;
                _baseMaterial = hay.GetComponent<MeshRenderer>().sharedMaterial;
            }

            _material = new Material(_baseMaterial);
            go = new List<Hay>();
        }

        private void UpdateColors() {
            if (colorBuffer != null)
                colorBuffer.Release();

            colorBuffer = new ComputeBuffer(go.Count, 16);
            if (colorBuffer == null)
                return;

            var colors = new Color[go.Count];
            for (var i = 0; i < go.Count; i++) {
                colors[i] = go[i].color;
            }


            colorBuffer.SetData(colors);
            _material.SetBuffer("colorBuffer", colorBuffer);
        }

        /// <summary>
        /// Unlike the pile renderer, this one uploads without checking the field first.
        /// </summary>
        public void UpdateBuffers() {

            var matrices = new Matrix4x4[go.Count];
            if (matrices.Length == 0) {
                argsBuffer = null;
                return;
            }

            for (var i = 0; i < matrices.Length; i++) {
                matrices[i] = go[i].Matrix;
            }

            if (positionBuffer != null)
                positionBuffer.Release();

            positionBuffer = new ComputeBuffer(go.Count, 64);
            positionBuffer.SetData(matrices);
            _material.SetBuffer("positionBuffer", positionBuffer);

            uint indexCount = Mesh != null ? Mesh.GetIndexCount(0) : 0;
            args[0] = indexCount;
            args[1] = (uint)go.Count;
            if (argsBuffer == null)
                argsBuffer = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
            argsBuffer.SetData(args);
            UpdateColors();
        }


        public void NoMBUpdate() {
            if (argsBuffer != null) {
                Graphics.DrawMeshInstancedIndirect(Mesh, 0, _material, Field.Bounds, argsBuffer, 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, true, layer);
            }
        }

        public void Destroy() {
            if (go != null)
                go.Clear();

            if (argsBuffer != null) {
                argsBuffer.Release();
            }

            if (positionBuffer != null) {
                positionBuffer.Release();
            }

            if (colorBuffer != null) {
                colorBuffer.Release();
            }

        }
    }
}
