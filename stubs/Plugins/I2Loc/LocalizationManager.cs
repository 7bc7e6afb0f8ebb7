// Stand-in for I2 Localization (Inter Illusion), namespace I2.Loc: the language source asset loaded from
// Resources "I2Languages" as I2 does (its first language is the start language), term lookup in the current
// language, language switching and the Localize component. A term no source translates comes back as itself.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
    [Serializable]
    public class LanguageData
    {
        public string Name;
        public string Code;
    }

    [Serializable]
    public class TermData
    {
        public string Term;
        public string[] Languages;
    }

    [Serializable]
    public class LanguageSourceData
    {
        public List<LanguageData> mLanguages = new List<LanguageData>();
        public List<TermData> mTerms = new List<TermData>();
    }

    public class LanguageSourceAsset : ScriptableObject
    {
        public LanguageSourceData mSource = new LanguageSourceData();
    }

    public static class LocalizationManager
    {
        static List<LanguageSourceData> sources;
        static string currentLanguage = "English";
        static string currentLanguageCode = "en";

        static List<LanguageSourceData> Sources
        {
            get
            {
                EnsureLoaded();
                return sources;
            }
        }

        static void EnsureLoaded()
        {
            if (sources != null)
            {
                return;
            }
            sources = new List<LanguageSourceData>();
            var asset = Resources.Load<LanguageSourceAsset>("I2Languages");
            if (asset != null && asset.mSource != null)
            {
                sources.Add(asset.mSource);
                if (asset.mSource.mLanguages.Count > 0)
                {
                    currentLanguage = asset.mSource.mLanguages[0].Name;
                    currentLanguageCode = asset.mSource.mLanguages[0].Code;
                }
            }
        }

        public static string CurrentLanguage
        {
            get
            {
                EnsureLoaded();
                return currentLanguage;
            }
        }

        public static string CurrentLanguageCode
        {
            get
            {
                EnsureLoaded();
                return currentLanguageCode;
            }
        }

        public static string GetLanguageFromCode(string code)
        {
            foreach (LanguageSourceData source in Sources)
            {
                LanguageData lang = source.mLanguages.Find(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
                if (lang != null)
                {
                    return lang.Name;
                }
            }
            return null;
        }

        public static void SetLanguageAndCode(string languageName, string languageCode)
        {
            EnsureLoaded();
            if (currentLanguage == languageName && currentLanguageCode == languageCode)
            {
                return;
            }
            // The choice is not saved in this stub, whereas I2 stores the language it is given in
            // its persistent settings by default.
            currentLanguage = languageName;
            currentLanguageCode = languageCode;
            foreach (Localize localize in UnityEngine.Object.FindObjectsOfType<Localize>())
            {
                localize.OnLocalize();
            }
        }

        public static string GetTermTranslation(string Term)
        {
            foreach (LanguageSourceData source in Sources)
            {
                int index = source.mLanguages.FindIndex(l => l.Code == currentLanguageCode || l.Name == currentLanguage);
                TermData term = index < 0 ? null : source.mTerms.Find(t => t.Term == Term);
                if (term != null && term.Languages != null && index < term.Languages.Length && !string.IsNullOrEmpty(term.Languages[index]))
                {
                    return term.Languages[index];
                }
            }
            return Term;
        }
    }

    // Shows the translation of its term in the Text of its GameObject.
    public class Localize : MonoBehaviour
    {
        public string mTerm;

        public void SetTerm(string primary)
        {
            mTerm = primary;
            OnLocalize();
        }

        public void OnLocalize()
        {
            // Only a UI Text on the same GameObject is filled in this stub; I2's Localize also
            // drives other targets, such as TextMesh Pro texts, images and audio sources.
            var text = GetComponent<Text>();
            if (text != null && !string.IsNullOrEmpty(mTerm))
            {
                text.text = LocalizationManager.GetTermTranslation(mTerm);
            }
        }

        private void Start()
        {
            OnLocalize();
        }
    }
}
