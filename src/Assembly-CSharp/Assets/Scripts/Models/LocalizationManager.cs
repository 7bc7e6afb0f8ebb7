/*
 * Singleton listing two languages; CurrentLanguage has only a getter and always returns EN.
 */
namespace Assets.Scripts.Models
{
    public class LocalizationManager : UnitySingleton<LocalizationManager>
    {
        public enum Languages
        {
            EN,
            PL
        }

        public Languages CurrentLanguage
        {
            get { return Languages.EN; }

        }
    }
}
