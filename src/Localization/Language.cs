/*
 * Holds a language's name together with its ISO2 and ISO3 code strings.
 */
namespace Localization
{
    public class Language
    {
        public string Name;

        public string ISO2;

        public string ISO3;
    }
}
