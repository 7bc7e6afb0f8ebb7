// Stand-in for the Outline Effect (cakeslice): the outline component keeps its colour index; nothing is drawn.
using UnityEngine;

namespace cakeslice
{
    public class Outline : MonoBehaviour
    {
        public int color;
    }
}
