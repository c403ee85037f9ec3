/*
 * Defines an asset mapping stat keys to float values, with a lookup that logs an error and falls
 * back to 0.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Entity Stats")]
public class Stats : ScriptableObject
{
	public StatFloatDictionary stats = new StatFloatDictionary();

	/// <summary>
	/// A missing key is logged and returns 0, so callers cannot tell it apart from a stat stored as
	/// 0.
	/// </summary>
	public float GetStat(Stat stat)
	{
		float amount;
		if (stats.TryGetValue(stat, out amount))
		{
			return amount;
		}
		else
		{
			Debug.LogError($"No stat value found for {stat} on {this}");
			return 0;
		}
	}
}

[System.Serializable]
public class StatFloatDictionary : SerializableDictionary<Stat, float>
{

}
