// Stand-in for Beautify (Kronnect), namespace BeautifyEffect: the image effect keeps its switches; nothing is drawn.
using UnityEngine;

namespace BeautifyEffect
{
    public class Beautify : MonoBehaviour
    {
        public bool bloom;
        public bool anamorphicFlares;
        public bool sunFlares;
    }
}
