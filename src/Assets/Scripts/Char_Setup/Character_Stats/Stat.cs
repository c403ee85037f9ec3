/// <summary>
/// Keys for character stat values: health and move speed.
/// </summary>
public enum Stat
{
	Health,
	MoveSpeed
}
