/*
 * Lays out an Amount × Amount grid of placement matrices, spaced 5 units apart at height 3, for
 * the first mesh and renderer found under SpawnObject. It splits them into batches of at most 1023
 * and draws every batch each frame with GPU instancing. Awake must run before Update, which reads
 * the batches.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets
{
    public class MassTreeTest : MonoBehaviour
    {
        public GameObject SpawnObject;
        public int Amount = 1;
        private Mesh mesh;
        private Material[] materials;
        private List<Matrix4x4[]> _matrices;

        public void Awake()
        {
            mesh = SpawnObject.GetComponentInChildren<MeshFilter>().sharedMesh;
            materials = SpawnObject.GetComponentInChildren<MeshRenderer>().sharedMaterials;

            var matrices = new List<Matrix4x4>();
            for (int i = 0; i < Amount; i++)
            {
                for (int j = 0; j < Amount; j++)
                {
                    var m = Matrix4x4.identity;
                    m.SetTRS(new Vector3(i * 5, 3, j* 5), Quaternion.Euler(0, 0, 0), Vector3.one);
                    matrices.Add(m);
                }
            }

            _matrices = new List<Matrix4x4[]>();

            var _ms = new List<Matrix4x4>();
            while (matrices.Any())
            {
                _ms.Add(matrices.First());
                
                // 1023 is the instance cap of one DrawMeshInstanced call; e.g. Amount 40 gives
                // 1600 matrices, split into batches of 1023 and 577.
                if (_ms.Count == 1023)
                {
                    _matrices.Add(_ms.ToArray());
                    _ms.Clear();
                }
                matrices.RemoveAt(0);
            }
            _matrices.Add(_ms.ToArray());
        }

        public void Update()
        {
            foreach (var m in _matrices)
            {
                for (int i = 0; i < materials.Length; i++)
                {
                    // Submesh i is drawn with materials[i], with shadows cast and received on the
                    // "Tree" layer.
                    Graphics.DrawMeshInstanced(mesh, i, materials[i], m, m.Length, null, UnityEngine.Rendering.ShadowCastingMode.On, true, LayerMask.NameToLayer("Tree"));
                }
            }
        }
    }
}
