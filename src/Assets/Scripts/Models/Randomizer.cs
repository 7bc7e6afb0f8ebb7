/*
 * Produces random first names, surnames and colors from a singleton component. Names come from a
 * localized term whose translation is a comma-separated list, and one entry is picked at random.
 * Colors come from up to four inspector-assigned palettes chosen by position, with a random HSV
 * color as the fallback.
 */
using I2.Loc;
using System;
using UnityEngine;

namespace Assets.Scripts.Models
{
    public class Randomizer : UnitySingleton<Randomizer>
    {
        public TextAsset NamesENF;
        public TextAsset NamesENM;
        public TextAsset SurnamesEN;
        public Color[] RandomColors1;
        public Color[] RandomColors2;
        public Color[] RandomColors3;
        public Color[] RandomColors4;

        public string GetRandomName(bool female = false)
        {
            // Looks up the localized term, splits it on commas and picks one entry; yields null
            // when the term has no translation.
            return GetRandomString(SplitTextLines(LocalizationManager.GetTermTranslation(female ? "FirstNameFemale" : "FirstNameMale")));
        }

        public string GetRandomSurname(bool female = false)
        {
            return GetRandomString(SplitTextLines(LocalizationManager.GetTermTranslation(female ? "LastNameFemale" : "LastNameMale")));
        }

        public Color[] GetRandomColors(int count, Vector2? hue = null, Vector2? saturation = null, Vector2? value = null)
        {
            Color[] colors = new Color[count];
            for (int i = 0; i < colors.Length; i++)
            {
                // Color i draws from palette i for the first four colors, then from HSV; in the
                // trailer scene index 6 forces HSV for every color.
                colors[i] = GetRandomColor(hue, saturation, value, GameManager.TrailerScene ? 6 : i);
                // Adds 1 to alpha and leaves RGB unchanged, so every returned color is at least
                // fully opaque.
                colors[i] = colors[i] + new Color32(0, 0, 0, 0xFF);
            }
            return colors;
        }

        private Color GetRandomColor(Vector2? hue = null, Vector2? saturation = null, Vector2? value = null, int index = 0)
        {
            // An empty palette breaks out to HSV generation instead of indexing an empty array.
            switch (index)
            {
                case 0:
                    if (RandomColors1.Length > 0) return RandomColors1[UnityEngine.Random.Range(0, RandomColors1.Length)];
                    break;
                case 1:
                    if (RandomColors2.Length > 0) return RandomColors2[UnityEngine.Random.Range(0, RandomColors2.Length)];
                    break;
                case 2:
                    if (RandomColors3.Length > 0) return RandomColors3[UnityEngine.Random.Range(0, RandomColors3.Length)];
                    break;
                case 3:
                    if (RandomColors4.Length > 0) return RandomColors4[UnityEngine.Random.Range(0, RandomColors4.Length)];
                    break;
                default:
                    break;
            }
            // Each null range is replaced on its own: hue 0–1, saturation 0.3–0.9, value 0.8–1.
            if (hue == null)
                hue = new Vector2(0f, 1f);
            if (saturation == null)
                saturation = new Vector2(0.3f, 0.9f);
            if (value == null)
                value = new Vector2(0.8f, 1f);
            return UnityEngine.Random.ColorHSV(hue.Value.x, hue.Value.y, saturation.Value.x, saturation.Value.y, value.Value.x, value.Value.y);
        }

        private string GetRandomString(string[] pool)
        {
            if (pool == null || pool.Length == 0) return null;
            // The integer Range excludes its maximum, so indices run from 0 to Length-1.
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        private string[] SplitTextLines(string text)
        {
            if (text == null) return null;
            // None keeps empty entries, so "Ann,,Bo" yields three entries and an empty name can be
            // returned.
            return text.Split(new string[] { "," }, StringSplitOptions.None);
        }
    }
}
