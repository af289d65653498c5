/*
 * Maps AI types to lists of mood sprites and is loaded as a resource by the mood icons. GetSprite
 * picks a random sprite from the first list whose type matches, or returns null.
 */
using UnityEngine;
using System.Collections.Generic;

public class AMIndex : MonoBehaviour 
{
    public List<MoodIndex> moodIndexes = new List<MoodIndex>();

    public Sprite GetSprite(AIManager.AIType type)
    {
        foreach(MoodIndex index in moodIndexes)
        {
            if (index.aiType == type)
            {
                return index.sprites[Generator.Range(0, index.sprites.Length)];
            }
        }
        return null;
    }

    [System.Serializable]
    public class MoodIndex
    {
        public string tag;
        public AIManager.AIType aiType;
        public Sprite[] sprites;
    }
}
