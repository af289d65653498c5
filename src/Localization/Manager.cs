/*
 * The game's texts in the chosen language, read from Resources/Localization/<Language>. Init picks
 * the saved language (PlayerPrefs "CachedLanguage"), else the device's, else English, and loads it;
 * Get answers "***" for an id it does not have. SetLanguage switches (saving the choice when asked)
 * and calls every Sub'd listener so shown texts refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MiniJSON_LBF;
using UnityEngine;

namespace Localization
{
    /// <summary>
    /// phrases stays null until the first load finishes, and Get and Init both check for that null;
    /// Language starts as Default until Apply sets it.
    /// </summary>
    public static class Manager
    {
        const string Folder = "Localization/";
        const string Default = "English";
        const string Missing = "***";

        /// <summary>
        /// Choose uses this table to turn a device ISO code into a folder name, trying ISO3 before
        /// ISO2; "deu" and "de" both give "German", and a code that matches nothing falls back to
        /// Default.
        /// </summary>
        static readonly Language[] Languages =
        {
            new Language { Name = "English", ISO2 = "en", ISO3 = "eng" },
            new Language { Name = "Spanish", ISO2 = "es", ISO3 = "spa" },
            new Language { Name = "German", ISO2 = "de", ISO3 = "deu" },
            new Language { Name = "French", ISO2 = "fr", ISO3 = "fra" },
            new Language { Name = "Italian", ISO2 = "it", ISO3 = "ita" },
            new Language { Name = "Portuguese", ISO2 = "pt", ISO3 = "por" },
            new Language { Name = "Russian", ISO2 = "ru", ISO3 = "rus" },
            new Language { Name = "Japanese", ISO2 = "ja", ISO3 = "jpn" },
            new Language { Name = "Korean", ISO2 = "ko", ISO3 = "kor" },
            new Language { Name = "Chinese", ISO2 = "zh", ISO3 = "zho" }
        };

        static IDictionary phrases;
        /// <summary>
        /// Each id maps to one combined delegate; a null id is kept under the empty string, so Sub,
        /// UnSub and lookups agree.
        /// </summary>
        static readonly Dictionary<string, Action> listeners = new Dictionary<string, Action>();

        public static string Language { get; private set; } = Default;

        public static IEnumerator Init(bool reload)
        {
            // With texts loaded and no reload asked, nothing is fetched again.
            if (phrases != null && !reload) yield break;
            string name = Choose();
            TextAsset text = null;
            // The loader is stepped by hand and its values are passed up, so whoever runs Init
            // waits as long as the load does.
            IEnumerator load = Tools_Shared.DetermineLoad(Folder + name, t => text = t, false);
            while (load.MoveNext()) yield return load.Current;
            // Only one fallback: if English is missing too, text stays null and "{}" is parsed,
            // leaving an empty table where every id answers Missing.
            if (!text && name != Default)
            {
                DC.Error("No texts for " + name + ", using " + Default, DC.Person.All, "Localization");
                name = Default;
                load = Tools_Shared.DetermineLoad(Folder + name, t => text = t, false);
                while (load.MoveNext()) yield return load.Current;
            }
            IDictionary parsed = null;
            // A result that is not a dictionary becomes null, which Apply swaps for an empty
            // table.
            IEnumerator parse = Json.AsyncParser.BeginParse(text ? text.text : "{}", o => parsed = o as IDictionary, 2f);
            while (parse.MoveNext()) yield return null;
            Apply(name, parsed);
        }

        public static string Get(string id)
        {
            // When nothing is loaded, Init is stepped to its end inside this call, with no frame
            // passing between steps.
            if (phrases == null)
            {
                IEnumerator init = Init(false);
                while (init.MoveNext()) { }
            }
            // A null id, an unknown id and a non-string value all give Missing; with {"x": 5},
            // Get("x") returns "***".
            return id != null && phrases.Contains(id) ? phrases[id] as string ?? Missing : Missing;
        }

        public static void Sub(string id, Action onChange)
        {
            Action current;
            listeners.TryGetValue(id ?? string.Empty, out current);
            // Delegates combine, so adding the same action twice makes it run twice on each
            // change.
            listeners[id ?? string.Empty] = current + onChange;
        }

        public static void UnSub(string id, Action onChange)
        {
            Action current;
            if (!listeners.TryGetValue(id ?? string.Empty, out current)) return;
            current -= onChange;
            // An id left with no actions is dropped from the dictionary.
            if (current == null) listeners.Remove(id ?? string.Empty);
            else listeners[id ?? string.Empty] = current;
        }

        public static void SetLanguage(string language, Action<bool> onDone, bool save)
        {
            bool ok = !string.IsNullOrEmpty(language);
            // Loads at once through Resources.Load, unlike Init, and only when the language
            // differs or nothing is loaded; asking for the current language keeps ok true without
            // reloading.
            if (ok && (language != Language || phrases == null))
            {
                TextAsset text = Resources.Load<TextAsset>(Folder + language);
                IDictionary parsed = text ? Json.Deserialize(text.text) as IDictionary : null;
                // A failed load leaves the current texts and Language as they were, reports false
                // and saves nothing.
                ok = parsed != null;
                if (ok) Apply(language, parsed);
                else DC.Error("No texts for " + language, DC.Person.All, "Localization");
            }
            if (ok && save)
            {
                PlayerPrefs.SetString("CachedLanguage", language);
                PlayerPrefs.Save();
            }
            if (onDone != null) onDone(ok);
        }

        static void Apply(string name, IDictionary parsed)
        {
            phrases = parsed ?? new Dictionary<string, object>();
            Language = name;
            // The listeners are copied first, so one that calls Sub or UnSub while running does
            // not break the loop; every listener runs, whatever its id.
            foreach (Action a in new List<Action>(listeners.Values)) a();
        }

        static string Choose()
        {
            string saved = PlayerPrefs.GetString("CachedLanguage", string.Empty);
            // The saved choice wins even if it is not in Languages; Init then falls back to
            // English if it has no texts.
            if (!string.IsNullOrEmpty(saved)) return saved;
            string iso = string.Empty;
            // The device is asked only on Android; elsewhere iso stays empty, nothing matches, and
            // Default is used.
            if (Application.platform == RuntimePlatform.Android)
            {
                try { iso = ISOImporter.ISO ?? string.Empty; }
                catch (Exception e) { DC.Error("Device language unknown: " + e.Message, DC.Person.All, "Localization"); }
            }
            Language found = Find(iso, l => l.ISO3) ?? Find(iso, l => l.ISO2);
            return found != null ? found.Name : Default;
        }

        static Language Find(string value, GetString field)
        {
            foreach (Language l in Languages)
                if (string.Equals(field(l), value, StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }
    }
}
