/*
 * Keeps a list of theme subscribers and pushes each change of the global theme name to them
 * through BaseTheme.
 */
using UnityEngine;

public static class ThemeManager
{
    static System.Collections.Generic.LinkedList<IHaveTheme> List = new System.Collections.Generic.LinkedList<IHaveTheme>();
    static string _Theme = "Default";

    /// <summary>
    /// Returns the list node so Remove can unlink the subscriber directly; Remove ignores a null
    /// node.
    /// </summary>
    public static System.Collections.Generic.LinkedListNode<IHaveTheme> Sub(IHaveTheme item)
    {
        lock (List)
            return List.AddLast(item);
    }
    
    public static void Remove(System.Collections.Generic.LinkedListNode<IHaveTheme> item)
    {
        if (item != null)
            lock (List)
                List.Remove(item);
    }
    
    public static string Theme
    {
        get { return _Theme; }
        set
        {
            // Subscribers are told only when the name changes, and the list stays locked while
            // they run.
            if (!Tools_Shared.FastEquals(_Theme, value))
            {
                _Theme = value;
                lock (List)
                    foreach (IHaveTheme item in List)
                        item.BaseTheme = value;
            }
        }
    }

    public static void CharacterChanged()
    {
        // Takes the theme name from the current character.
        Theme = CharacterManager.Current.themeName;
    }
}
