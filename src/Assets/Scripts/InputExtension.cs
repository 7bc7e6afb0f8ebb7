// Written for the port: the game's reading of the player's input, with the player's settings
// (mouse sensitivity, inverted Y axis). A cancel (Escape) taken by a tool or modal marks Escape as
// used, so that UiLogic does not also open the menu in that frame.
using UnityEngine;

public static class InputExtension
{
    public static bool AxisInvert;
    public static float MiceSensitivity = 1f;
    public static bool EscapeInterrupted;

    public static bool IsCancel
    {
        get
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EscapeInterrupted = true;
                return true;
            }
            return false;
        }
    }

    // Camera movement keys: x right, z forward.
    public static Vector3 Axis
    {
        get { return new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical")); }
    }

    public static float MouseScroll
    {
        get { return Input.GetAxis("Mouse ScrollWheel"); }
    }

    public static float MouseHorizontalAxis
    {
        get { return Input.GetAxis("Mouse X") * MiceSensitivity; }
    }

    public static float MouseVerticalAxis
    {
        get { return Input.GetAxis("Mouse Y") * MiceSensitivity * (AxisInvert ? -1f : 1f); }
    }
}
