/*
 * Localized texts looked up by index: CharName[i] is the shown name of CharacterManager.allCharacters[i].
 */
using System;

public static class LocalizedString
{
    public static string[] CharName
    {
        get { return Array.ConvertAll(CharacterManager.allCharacters, c => c == null ? string.Empty : c.LocalizedName); }
    }
}
