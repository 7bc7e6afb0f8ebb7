/*
 * Holds named colours and fonts set in the inspector, with a default font.
 */
using System;
using UnityEngine;

public class StylesManager : MonoBehaviour
{
	public StylesManagerColor[] Colors;
	public StylesManagerFont[] Fonts;
	public Font DefaultFont;
}

[Serializable]
public class StylesManagerColor
{
	public string Name;
	public Color Color = Color.white;
}

[Serializable]
public class StylesManagerFont
{
	public string Name;
	public Font Font;
}
