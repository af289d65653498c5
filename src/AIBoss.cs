/*
 * Base of the bosses: spawned by a BossArea (or a world event), never registered with the AI
 * pool, switched on while a player is inside its area. WeightedCharID picks the character a boss
 * wears by odds.
 */
using System;

public class AIBoss : AIMovement
{
	public enum BossType { Pacer, SpinFire, Bomber }

	[Serializable]
	public class WeightedCharID
	{
		public string id;
		public float odds;

		// Rolls over the sum of the positive odds; the fallback answers when none has odds.
		public static string DetermineID(WeightedCharID[] ids, string fallback)
		{
			float total = 0f;
			if (ids != null)
				foreach (WeightedCharID w in ids)
					if (w != null && w.odds > 0f)
						total += w.odds;
			if (total <= 0f)
				return fallback;
			float roll = Generator.Range(0f, total), sum = 0f;
			foreach (WeightedCharID w in ids)
			{
				if (w == null || w.odds <= 0f)
					continue;
				sum += w.odds;
				if (roll <= sum)
					return w.id;
			}
			return fallback;
		}
	}

	[UnityEngine.HideInInspector]
	public BossArea bossArea;
	public bool isActivated;

	public virtual bool UseLoadedModels { get { return false; } }

	public virtual void Activate()
	{
		isActivated = true;
	}

	public virtual void Deactivate()
	{
		isActivated = false;
	}
}
