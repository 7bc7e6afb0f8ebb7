/*
 * Tracks one plant inside a PlantCombinedMeshInfo parent: its world transform, its growth and clip
 * values, and a MaterialPropertyBlock carrying _Color, _ClipY and _Grow for rendering. Sow must
 * run before Grow has any effect, since Grow changes Growth only once isSown is set. Trees get
 * their own instantiated Plant object, while other types are drawn from Matrices and
 * FruitMatrices. RecalculateMatrices rebuilds those arrays from localObjectMatrix and the plant's
 * grow states. Most state changes end by calling the parent's UpdateGrow or RecalculateMatrices,
 * so the parent's combined data follows each plant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Foliage;
using UnityEngine;
using Random = UnityEngine.Random;

namespace  Assets.Scripts
{
    public class PlantMeshInfo
    {
        public float Rotation;
        public Vector3 Position;
        public Color Color;
        public Matrix4x4[] Matrices;
        public Matrix4x4[] FruitMatrices;
        public MaterialPropertyBlock Properties;
        /// <summary>
        /// Instantiated copy of the parent's plant prefab, created by Sow only for trees and null
        /// for every other type, which is why Cut and Remove check it.
        /// </summary>
        private Plant _plant;
        public bool OperationChanged;
        public bool IsDone;
        /// <summary>
        /// Set true by Cut and changed from outside only through SetIsCut, which also refreshes the
        /// parent.
        /// </summary>
        public bool IsCut
        {
            get;
            private set;
        }

        /// <summary>
        /// Gate for Grow: until Sow sets it, Grow leaves Growth and the plant instance untouched.
        /// </summary>
        public bool isSown;

        public Vector2 OriginalPosition;

        /// <summary>
        /// Clearing the cut flag restores full clip by setting _ClipY and Clip back to 1. Setting
        /// it leaves the clip as Cut left it. The parent is refreshed in both cases.
        /// </summary>
        public void SetIsCut(bool isCut)
        {
            IsCut = isCut;
            if (!isCut)
            {
                Properties.SetFloat("_ClipY", 1);
                Clip = 1;
            }
            Parent.UpdateGrow();
        }

        private PlantCombinedMeshInfo Parent { get; set; }

        /// <summary>
        /// One entry per fruit dummy across all grow states, in the order RecalculateMatrices walks
        /// them. Only bushes fill it; null means every fruit is drawn.
        /// </summary>
        public bool[] FruitsVisible;

        /// <summary>
        /// The parent must already have its Object and PlantInstance, because the constructor reads
        /// both to build the initial world matrix. _ClipY starts at 1 and _Grow at 0.
        /// </summary>
        public PlantMeshInfo(Vector3 position, float rotation, Color col, PlantCombinedMeshInfo parent, Vector2 originalPosition)
        {
            // Position is kept relative to the parent object and lifted 0.2 units.
            Position = position + Vector3.up * 0.2f;
            Rotation = rotation;
            Parent = parent;
            Color = col;
            OriginalPosition = originalPosition;
            Properties = new MaterialPropertyBlock();
            Properties.SetColor("_Color", Color.gamma);
            Properties.SetFloat("_ClipY", 1);
            Properties.SetFloat("_Grow", 0);

            Vector3 pos = Parent.Object.transform.position + Position;
            // Trees are widened 1.5 times on X and Z only, while height keeps BaseScaleY.
            // Mathf.Abs drops the sign of Rotation.
            float scale = Parent.PlantInstance.Type == PlantType.Tree ? 1.5f : 1f;
            localObjectMatrix.SetTRS(pos, 
                                    Quaternion.Euler(0, Mathf.Abs(Rotation), 0), 
                                    new Vector3(Parent.PlantInstance.BaseScaleX * scale, Parent.PlantInstance.BaseScaleY, Parent.PlantInstance.BaseScaleZ * scale));
        }

        public Vector3 AbsolutePosition
        {
            // Returns Vector3.zero instead of throwing when the parent or its object is missing or
            // destroyed.
            get { return Parent == null || Parent.Object == null ? Vector3.zero : Parent.Object.transform.position + Position; }
        }

        public float Growth { get; private set; }
        public float Clip { get; private set; }

        /// <summary>
        /// Resets growth to just above GrowthAfterHarvest and regrows, computes the yield, then
        /// updates visuals by plant kind. With loadedFromModal true no resource is produced and
        /// null is returned.
        /// </summary>
        public StoredResource Cut(float quality, bool loadedFromModal = false, bool allowHayPile = true)
        {
            IsCut = true;
            Growth = Parent.PlantInstance.GrowthAfterHarvest + 0.01f;
            Grow(Growth);

            // Stays 0 for a glasshouse, so the yield multiplier collapses to zero there.
            float fieldQuality = 0;

            if (Parent.FieldOrGlasshouse is Field)
            {
                fieldQuality = (Parent.FieldOrGlasshouse as Field).Quality;
            }

            bool isTreeFruit = Parent.PlantInstance.Type == PlantType.Tree;

            StoredResource s = null;
            if (!loadedFromModal)
            {
                // Example: quality 1, field quality 0.8, HarvestingFactor 1.1 and, for tree fruit,
                // FruitCollectionFactor 1.2 give 1 × 0.8 × 1.1 × 1.2 = 1.056, which is passed to
                // the plant's Cut.
                s = Parent.PlantInstance.Cut(quality * fieldQuality * TrainingFactor.HarvestingFactor * (isTreeFruit ? TrainingFactor.FruitCollectionFactor : 1), true);

                (Parent.FieldOrGlasshouse as Field).HarvestAmount += s.Amount;
            }

            if (Parent.PlantInstance.IsTree)
            {
                if (_plant != null)
                {
                    _plant.HarvestTree();
                }
            }
            else
            {
                // Non-tree plants are drawn clipped at 0.3. Bushes also rebuild their own and the
                // parent's matrices so their meshes and fruit follow the reset growth.
                Clip = 0.3f;
                Parent.UpdateGrow();


                if (Parent.PlantInstance.Type == PlantType.Bush)
                {
                    RecalculateMatrices();
                    Parent.RecalculateMatrices();
                }

                // Random.value above 0.4 leaves hay roughly 60% of the time. A coroutine on the
                // field creates it 0.2 seconds later at this plant's world position, with the
                // harvested amount.
                if (allowHayPile && !loadedFromModal && Parent.PlantInstance.LeaveHayAfterCrop && Random.value > 0.4f)
                {
                    Parent.FieldOrGlasshouse.StartCoroutine(CreateHayCoroutine(Parent.Object.transform.position + Position, s.Amount));
                }
            }

            return s;
        }

        public void SetDead(bool dead)
        {
            if (Parent.PlantInstance.IsTree)
            {
                _plant.SetDead(dead);
            }
        }

        /// <summary>
        /// Uses the same yield multiplier as Cut but passes false to the plant's Cut, and changes
        /// none of this plant's growth, clip or cut state.
        /// </summary>
        public StoredResource CutAmount(float quality)
        {
            float fieldQuality = 0;
            if(Parent.FieldOrGlasshouse is Field)
            {
                fieldQuality = (Parent.FieldOrGlasshouse as Field).Quality;
            }

            bool isTreeFruit = Parent.PlantInstance.Type == PlantType.Tree;
            StoredResource s = Parent.PlantInstance.Cut(quality * fieldQuality * TrainingFactor.HarvestingFactor * (isTreeFruit? TrainingFactor.FruitCollectionFactor : 1), false);
            return s;
        }

        /// <summary>
        /// Hides the plant by zeroing _ClipY, Growth and Clip, then rebuilds matrices so the parent
        /// draws it at zero size. A tree object, if present, is destroyed.
        /// </summary>
        public void Remove()
        {
            Properties.SetFloat("_ClipY", 0);
            Growth = 0;
            Clip = 0;
            RecalculateMatrices();
            Parent.RecalculateMatrices();
            if (_plant != null && _plant.IsTree)
            {
                UnityEngine.Object.Destroy(_plant.gameObject);
            }

            Parent.UpdateGrow();
        }

        public void Water()
        {
            // Waters a one-unit box centred on the plant. Glasshouse plants are skipped.
            if (Parent.FieldOrGlasshouse is Field)
            {
                (Parent.FieldOrGlasshouse as Field).Water(new Bounds(AbsolutePosition, Vector3.one));
            }
        }

        System.Collections.IEnumerator CreateHayCoroutine(Vector3 position, float amount)
        {
            yield return new WaitForSeconds(0.2f);
            (Parent.FieldOrGlasshouse as Field).CreateHay(position, amount, true);
        }

        /// <summary>
        /// Grows the parent's bounds, rebuilds the world matrix, sets the starting growth and
        /// builds the visual for the plant type. It then marks the plant sown with full clip. Pass
        /// recalculate false when sowing many bushes so the parent's matrices can be rebuilt once
        /// afterwards.
        /// </summary>
        public void Sow(bool recalculate = true)
        {
            Vector3 pos = Parent.Object.transform.position + Position;
            // A zero bounds centre counts as unset. The first sown plant starts a box 3 units tall
            // at its position, and later plants are encapsulated into it.
            if (Parent.Bounds.center == Vector3.zero)
            {
                Parent.Bounds = new Bounds(pos, new Vector3(0, 3, 0));
            }
            else
            {
                Parent.Bounds.Encapsulate(pos);
            }

            localObjectMatrix = new Matrix4x4();
            float scale = Parent.PlantInstance.Type == PlantType.Tree ? 1.5f : 1f;
            localObjectMatrix.SetTRS(pos, 
                                     Quaternion.Euler(0, Mathf.Abs(Rotation), 0), 
                                     new Vector3(Parent.PlantInstance.BaseScaleX * scale, Parent.PlantInstance.BaseScaleY, Parent.PlantInstance.BaseScaleZ * scale));

            Growth = Parent.PlantInstance.GrowAtStart;

            if (Parent.PlantInstance.Type != PlantType.Bush)
            {
                if (Parent.PlantInstance.IsTree)
                {
                    // Trees get their own copy of the plant prefab. It is parented to the field
                    // object at the local offset and turned by the signed Rotation.
                    _plant = UnityEngine.Object.Instantiate(Parent.PlantInstance);
                    _plant.transform.parent = Parent.Object.transform;
                    _plant.transform.localPosition = Position;
                    _plant.transform.Rotate(Vector3.up, Rotation);
                    _plant.Grow(Growth);

                    // An EnviroTree child is registered with SeasonsManager together with the
                    // sowing game time. Without one, the plant keeps the material of its first
                    // child MeshRenderer.
                    EnviroTree tree = _plant.GetComponentInChildren<EnviroTree>();
                    if (tree != null)
                    {
                        tree.IsPlant = true;
                        tree.SownDate = TimeManager.Instance.GameTime;
                        SeasonsManager.Instance.AddTree(tree);
                    }
                    else
                    {
                        _plant.Material = _plant.GetComponentInChildren<MeshRenderer>().sharedMaterial;
                    }
                }
            }
            else
            {
                // One random visibility flag per fruit dummy, each about 50% likely, so bushes
                // differ in which fruits show.
                List<bool> fruitsVisible = new List<bool>();
                foreach (GrowingState state in Parent.PlantInstance.GrowStates)
                {
                    foreach (Transform t in state.FruitsDumies)
                    {
                        fruitsVisible.Add(Random.value > 0.5f);
                    }
                }
                FruitsVisible = fruitsVisible.ToArray();
                RecalculateMatrices();
                if (recalculate)
                {
                    Parent.RecalculateMatrices();
                }
            }

            isSown = true;
            Clip = 1;
            Parent.UpdateGrow();
        }

        /// <summary>
        /// Growth changes only after Sow. Bushes rebuild their own matrices regardless, and every
        /// type except trees asks the parent to UpdateGrow.
        /// </summary>
        public void Grow(float amount)
        {
            if (isSown)
            {
                Parent.PlantInstance.Grow(amount);
                Growth = amount;
            }

            if (Parent.PlantInstance.Type == PlantType.Bush)
            {
                RecalculateMatrices();
            }

            if (Parent.PlantInstance.Type != PlantType.Tree)
            {
                Parent.UpdateGrow();
            }
        }

        public void Overriping(float amount)
        {
        }

        /// <summary>
        /// Rebuilds the world matrix from the parent's current position. Matrices are baked in
        /// world space, so this must run after the parent object moves.
        /// </summary>
        public void RecalculateLocalMatrix()
        {
            Vector3 pos = Parent.Object.transform.position + Position;
            float scale = Parent.PlantInstance != null && Parent.PlantInstance.Type == PlantType.Tree ? 1.5f : 1f;
            localObjectMatrix.SetTRS(pos,
                                     Quaternion.Euler(0, Mathf.Abs(Rotation), 0),
                                     new Vector3(Parent.PlantInstance.BaseScaleX * scale, Parent.PlantInstance.BaseScaleY, Parent.PlantInstance.BaseScaleZ * scale));
        }

        /// <summary>
        /// Rebuilds Matrices and FruitMatrices in world space. Each one multiplies
        /// localObjectMatrix by a mesh's local transform, scaled by growth on the axes selected by
        /// the plant's GrowScale flags.
        /// </summary>
        public void RecalculateMatrices()
        {
            Properties.SetFloat("_Grow", Growth);
            float plantSink = 0;
            List<Matrix4x4> mats = new List<Matrix4x4>();
            List<Matrix4x4> fruitMats = new List<Matrix4x4>();
            if (Parent.PlantInstance.GrowStates == null || Parent.PlantInstance.GrowStates.Length == 0)
            {
                // Without grow states, non-grain plants scale every child mesh's position and size
                // by Growth. Grain gets a single unscaled matrix 0.1 above the base.
                if (!Parent.PlantInstance.IsGrain)
                {
                    MeshFilter[] children = Parent.PlantInstance.GetComponentsInChildren<MeshFilter>();

                    foreach (MeshFilter m in children)
                    {
                        Matrix4x4 mat = new Matrix4x4();
                        Vector3 scale = new Vector3(Parent.PlantInstance.GrowScaleX ? Growth : 1, Parent.PlantInstance.GrowScaleY ? Growth : 1, Parent.PlantInstance.GrowScaleZ ? Growth : 1);
                        mat.SetTRS(Vector3.Scale(m.transform.localPosition, scale) + new Vector3(0, plantSink, 0), m.transform.localRotation, Vector3.Scale(m.transform.localScale, scale));
                        mats.Add(localObjectMatrix * mat);
                    }
                }
                else
                {
                    Matrix4x4 mat = new Matrix4x4();
                    mat.SetTRS(new Vector3(0, 0.1f + plantSink, 0), Quaternion.identity, Vector3.one);
                    mats.Add(localObjectMatrix * mat);
                }
            }
            else
            {
                int fruits = 0;
                foreach (GrowingState state in Parent.PlantInstance.GrowStates)
                {
                    IEnumerable<MeshFilter> meshFilters = state.Objects.Select(stateObject => stateObject.GetComponent<MeshFilter>());

                    float scaleValue = 0;

                    // Example: Start 0.2, End 0.6, Offset 0 and Multiplier 2. Growth 0.5 gives
                    // clamp(0.3, 0, 0.4) × 2 = 0.6, Growth 0.9 caps at 0.4 × 2 = 0.8, and Growth
                    // 0.1 leaves the scale at 0.
                    if (Growth >= state.Start)
                    {
                        scaleValue = Mathf.Clamp(Growth - state.Start + state.Offset, 0, (state.End - state.Start)) *
                                     state.Multiplier;
                    }
                    else
                    {
                        // Unreached states without meshes are skipped. Unreached states with
                        // meshes still add matrices, collapsed to zero on the growing axes.
                        if (meshFilters.Count() == 0)
                        {
                            continue;
                        }
                    }

                    foreach (MeshFilter m in meshFilters)
                    {
                        Matrix4x4 mat = new Matrix4x4();
                        mat.SetTRS(m.transform.localPosition + new Vector3(0, plantSink, 0), m.transform.localRotation,
                            Vector3.Scale(m.transform.localScale, new Vector3(Parent.PlantInstance.GrowScaleX ? scaleValue : 1,
                                Parent.PlantInstance.GrowScaleY ? scaleValue : 1,
                                Parent.PlantInstance.GrowScaleZ ? scaleValue : 1)));
                        mats.Add(localObjectMatrix * mat);
                    }
                    foreach (Transform fruit in state.FruitsDumies)
                    {
                        // fruits advances for every dummy, shown or hidden, and indexes
                        // FruitsVisible. A null array draws every fruit.
                        if (FruitsVisible == null || FruitsVisible[fruits])
                        {
                            Matrix4x4 m = new Matrix4x4();
                            m.SetTRS(fruit.localPosition + new Vector3(0, plantSink, 0), fruit.localRotation, Vector3.Scale(fruit.localScale, new Vector3(Parent.PlantInstance.GrowScaleX ? scaleValue : 1,
                                Parent.PlantInstance.GrowScaleY ? scaleValue : 1,
                                Parent.PlantInstance.GrowScaleZ ? scaleValue : 1)));;
                            fruitMats.Add(localObjectMatrix * m);
                        }
                        fruits++;
                    }
                }
            }
            Matrices = mats.ToArray();
            FruitMatrices = fruitMats.ToArray();
        }

        public StaffMeshState HarvestState
        {
            get { return Parent.PlantInstance.HarvestState; }
        }

        /// <summary>
        /// World-space TRS of this plant. RecalculateMatrices prefixes it to every mesh and fruit
        /// matrix.
        /// </summary>
        Matrix4x4 localObjectMatrix;
    }
}
