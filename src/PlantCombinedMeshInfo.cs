/*
 * Draws all plants of one kind on a field or glasshouse with GPU instancing. SetData stores the
 * plant, material and owner, and SetMeshes picks the meshes. RecalculateMatrices gathers per-plant
 * matrices into per-mesh arrays and uploads them through UpdateBuffers, while UpdateColors and
 * UpdateGrow supply per-instance color and growth. Each mesh, plus an optional fruit mesh, has its
 * own material copy, matrix buffer and args buffer at the same index. The owner calls NoMBUpdate
 * every frame, and trees are not drawn here; their growth goes to Plant components under Object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Models;
using UnityEngine;

namespace Assets.Scripts {
    public class PlantCombinedMeshInfo : MonoBehaviour {
        public List<PlantMeshInfo> Plants;
        public float Growth;
        public GameObject Object;
        /// <summary>
        /// Indexed [mesh][instance], built by RecalculateMatrices.
        /// </summary>
        public Matrix4x4[][] Matrices;
        public Mesh[] Meshes;
        public Matrix4x4[] FruitMatrices;
        public Mesh FruitMesh;
        public Mesh FruitLodMesh;
        public Plant PlantInstance;
        public MonoBehaviour FieldOrGlasshouse;
        public Field Field;
        public bool IsSplited;
        public bool IsCut;
        public bool IsSeeding;
        public Bounds Bounds;

        private Material _material;
        private Material[] _materials;
        private ComputeBuffer[] argsBuffer;
        private ComputeBuffer[] positionBuffer;
        private ComputeBuffer colorBuffer;
        private ComputeBuffer growBuffer;
        /// <summary>
        /// One entry per plant: x is Growth and y is Clip, uploaded to growBuffer.
        /// </summary>
        private Vector2[] Grows;

        /// <summary>
        /// Set by UpdateGrow; NoMBUpdate turns any number of requests in a frame into a single
        /// upload.
        /// </summary>
        public bool ShouldUpdateGrows;
        private int layer;

        private uint[] args = new uint[5];

        public void SetData(GameObject parent, Vector3 position, MonoBehaviour fieldOrGlasshouse, Plant plant, Material material) {
            FieldOrGlasshouse = fieldOrGlasshouse;
            Field = FieldOrGlasshouse.GetComponent<Field>();
            position.y = 0;
            Plants = new List<PlantMeshInfo>();
            Object = parent;
            PlantInstance = plant;
            _material = material;
            // SetMeshes reads IsSeeding, so it must already be set for grain to start at growth 0.
            SetMeshes();
        }

        void Start() {
            // The Field layer is assigned only here, so any draw before Start uses layer 0.
            layer = LayerMask.NameToLayer("Field");
        }

        public void UpdateGrow() {
            ShouldUpdateGrows = true;
        }

        public void UpdateGrowInner() {
            if (PlantInstance.Type == PlantType.Tree)
                return;

            // Grows and growBuffer are sized once, from Plants.Count on the first call; the stride
            // of 8 bytes holds the two floats.
            if (Grows == null) {
                Grows = new Vector2[Plants.Count];
                growBuffer = new ComputeBuffer(Plants.Count, sizeof(float) * 2);
            }

            for (var i = 0; i < Grows.Length; i++) {
                Grows[i] = new Vector2(Plants[i].Growth, Plants[i].Clip);
            }

            growBuffer.SetData(Grows);
            for (var i = 0; i < _materials.Length; i++) {
                _materials[i].SetBuffer("growBuffer", growBuffer);
            }
        }

        public void UpdateColors() {
            if (colorBuffer != null)
                colorBuffer.Release();

            // One 16-byte Color per plant; the buffer is recreated on each call and shared by
            // every material copy.
            colorBuffer = new ComputeBuffer(Plants.Count, 16);
            if (colorBuffer == null)
                return;

            var colors = new Color[Plants.Count];
            for (var i = 0; i < Plants.Count; i++) {
                colors[i] = Plants[i].Color;
            }


            colorBuffer.SetData(colors);
            for (var i = 0; i < _materials.Length; i++) {
                _materials[i].SetBuffer("colorBuffer", colorBuffer);
            }
        }

        private void UpdateBuffers() {
            if (positionBuffer == null) {
                // One slot per mesh plus one for the fruit mesh, allocated once. The fruit slot
                // comes last, at Meshes.Length, matching _materials.
                positionBuffer = new ComputeBuffer[Meshes.Length + (FruitMesh == null ? 0 : 1)];
            }

            if (argsBuffer == null) {
                argsBuffer = new ComputeBuffer[positionBuffer.Length];
            }

            for (int i = 0; i < Meshes.Length; i++) {
                if (positionBuffer[i] != null)
                    positionBuffer[i].Release();

                // Room for Plants.Count instances of 64 bytes each, filled from Matrices[i].
                positionBuffer[i] = new ComputeBuffer(Plants.Count, 64);
                positionBuffer[i].SetData(Matrices[i]);
                _materials[i].SetBuffer("positionBuffer", positionBuffer[i]);

                uint indexCount = Meshes[i] != null ? Meshes[i].GetIndexCount(0) : 0;
                // SetData copies args when it is called, which lets one array serve every mesh in
                // turn.
                args[0] = indexCount;
                args[1] = (uint)Plants.Count;
                if (argsBuffer[i] == null)
                    argsBuffer[i] = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments);

                if (argsBuffer == null || argsBuffer[i] == null)
                    return;
                argsBuffer[i].SetData(args);
            }

            // Fruit is counted on its own, since a plant may add several fruit matrices or none.
            if (FruitMesh != null && FruitMatrices.Length > 0) {
                var index = Meshes.Length;
                if (positionBuffer[index] != null)
                    positionBuffer[index].Release();

                positionBuffer[index] = new ComputeBuffer(FruitMatrices.Length, 64);
                positionBuffer[index].SetData(FruitMatrices);
                _materials[index].SetBuffer("positionBuffer", positionBuffer[index]);

                var indexCount = FruitMesh.GetIndexCount(0);
                args[0] = indexCount;
                // Instance count comes from the fruit buffer, e.g. 40 plants with 3 fruits each
                // give 120.
                args[1] = (uint)positionBuffer[index].count;
                if (argsBuffer[index] == null)
                    argsBuffer[index] = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
                argsBuffer[index].SetData(args);
            }
        }

        public void NoMBUpdate() {
            // Trees are skipped, and nothing is drawn before RecalculateMatrices has made the args
            // buffers.
            if (!PlantInstance.IsTree && argsBuffer != null) {
                if (ShouldUpdateGrows) {
                    ShouldUpdateGrows = false;
                    UpdateGrowInner();
                }

                for (var i = 0; i < Meshes.Length; i++) {
                    // Each mesh draws with its own material, culled by the field bounds, with
                    // shadows neither cast nor received.
                    Graphics.DrawMeshInstancedIndirect(Meshes[i], 0, _materials[i], Field.Bounds, argsBuffer[i], 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false, layer);
                }
                if (FruitMesh != null && FruitMatrices.Length > 0) {
                    var index = Meshes.Length;
                    Graphics.DrawMeshInstancedIndirect(FruitMesh, 0, _materials[index], Field.Bounds, argsBuffer[index], 0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false, layer);
                }
            }
        }


        public void SetMeshes() {
            if (PlantInstance.GrowStates != null && PlantInstance.GrowStates.Length > 0) {
                // Flattens every grow state's objects into one mesh list, in state then object
                // order; each object needs a MeshFilter.
                var meshes = PlantInstance.GrowStates.SelectMany(item => item.Objects.Select(stateObject => stateObject.GetComponent<MeshFilter>())).Select(item => item.sharedMesh);
                Meshes = meshes.ToArray();

                // The fruit mesh and its LOD mesh come from the first state that has a fruit mesh.
                if (PlantInstance.GrowStates.Any(item => item.FruitMesh != null)) {
                    FruitMesh = PlantInstance.GrowStates.First(item => item.FruitMesh != null).FruitMesh;
                    FruitLodMesh = PlantInstance.GrowStates.First(item => item.FruitMesh != null).FruitLODMesh;
                }
            } else if (PlantInstance.IsGrain) {
                // Grain uses one shared mesh, complex or simple according to GrainRenderer.
                Meshes = new[] { PlantInstance.GrainRenderer == GrainRenderer.Complex ? GameManager.GrainMeshComplex : GameManager.GrainMeshSimple };
                if(IsSeeding)
                    Grow(0);
            } else {
                // Otherwise every MeshFilter under the plant contributes its mesh.
                Meshes = PlantInstance.GetComponentsInChildren<MeshFilter>().Select(item => item.sharedMesh).ToArray();
            }

            // One material copy per mesh plus one for fruit, so each can bind its own position
            // buffer.
            _materials = new Material[Meshes.Length + (FruitMesh == null ? 0 : 1)];

            for (var i = 0; i < _materials.Length; i++) {
                _materials[i] = new Material(_material);
            }
        }

        public void RecalculateMatrices() {
            if (!PlantInstance.IsTree) {
                var newMatrices = new List<Matrix4x4[]>();
                // Matrices[mi] takes each plant's mi-th matrix; plants with no Matrices are left
                // out of every mesh array.
                for (var mi = 0; mi < Meshes.Length; mi++) {
                    var newSubMatrix = new List<Matrix4x4>();
                    for (var i = 0; i < Plants.Count; i++) {
                        if (Plants[i].Matrices != null)
                            newSubMatrix.Add(Plants[i].Matrices[mi]);
                    }

                    newMatrices.Add(newSubMatrix.ToArray());
                }

                Matrices = newMatrices.ToArray();

                if (FruitMesh != null) {
                    var newSubMatrix = new List<Matrix4x4>();
                    for (var i = 0; i < Plants.Count; i++) {
                        if (Plants[i].FruitMatrices != null)
                            newSubMatrix.AddRange(Plants[i].FruitMatrices);
                    }
                    FruitMatrices = newSubMatrix.ToArray();
                }

                // Buffers are not rebuilt for a field that is being destroyed.
                if(!Field.DestroyThisField)
                    UpdateBuffers();
            } 
        }

        public void Grow(float amount, bool growMoreThanItIs = true) {
            Growth = amount;
            foreach (var plant in Plants) {
                // With growMoreThanItIs false, only plants at or above amount are set, so growth
                // can only drop: for amount 0.5 a plant at 0.3 is skipped and one at 0.7 becomes
                // 0.5.
                if (!growMoreThanItIs && plant.Growth < amount)
                    continue;
                plant.Grow(amount);
            }

            if (PlantInstance.Type == PlantType.Bush) {
                // Bushes rebuild and reupload their matrices after growing.
                RecalculateMatrices();
            }

            if (PlantInstance.Type == PlantType.Tree) {
                // For trees, growth goes to every Plant component under Object instead.
                var plants = Object.GetComponentsInChildren<Plant>();
                foreach (var plant in plants) {
                    plant.Grow(Growth);
                }
            }
        }

        public void SetOverriping(float amount) {
            // Applies to every material copy, fruit included.
            for (var i = 0; i < _materials.Length; i++) {
                _materials[i].SetFloat("_Overriping", amount);
            }
        }

        /// <summary>
        /// Releases all GPU buffers but keeps the references.
        /// </summary>
        public void Destroy() {
            if (argsBuffer != null) {
                for (var i = 0; i < argsBuffer.Length; i++) {
                    if (argsBuffer[i] != null) {
                        argsBuffer[i].Release();
                    }
                }
            }
            if (positionBuffer != null) {
                for (var i = 0; i < positionBuffer.Length; i++) {
                    if (positionBuffer[i] != null) {
                        positionBuffer[i].Release();
                    }
                }
            }
            if (growBuffer != null) {
                growBuffer.Release();
            }
            if (colorBuffer != null) {
                colorBuffer.Release();
            }
        }

        /// <summary>
        /// Unity callback when the component is destroyed; releases the buffers and clears the
        /// references.
        /// </summary>
        public void OnDestroy() {
            if (argsBuffer != null) {
                for (var i = 0; i < argsBuffer.Length; i++) {
                    if (argsBuffer[i] != null) {
                        argsBuffer[i].Release();
                    }
                    argsBuffer[i] = null;
                }
            }
            if (positionBuffer != null) {
                for (var i = 0; i < positionBuffer.Length; i++) {
                    if (positionBuffer[i] != null) {
                        positionBuffer[i].Release();
                    }
                    positionBuffer[i] = null;
                }
            }
            if (growBuffer != null) {
                growBuffer.Release();
            }
            if (colorBuffer != null) {
                colorBuffer.Release();
            }
            growBuffer = null;
            colorBuffer = null;
        }
    }
}
