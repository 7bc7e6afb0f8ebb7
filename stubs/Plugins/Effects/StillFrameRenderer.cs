// Stand-in for StillFrameRenderer, a free still-frame capture script (global namespace): keeps the output
// sub-folder and frame counter the trailer sets; no frames are written.
using UnityEngine;

public class StillFrameRenderer : MonoBehaviour
{
    public string SubDirectory;
    public int curFrame;
}
