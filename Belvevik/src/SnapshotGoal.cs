namespace Belvevik;

/// <summary>
/// Player and Assist may be null, so a goal can be stored without a scorer or an assist.
/// </summary>
public sealed record SnapshotGoal
{
	public int Minute
	{
		get;
		init;
	}
	public bool Home
	{
		get;
		init;
	}
	public int? Player
	{
		get;
		init;
	}
	public int? Assist
	{
		get;
		init;
	}
	public int Type
	{
		get;
		init;
	}

	/// <summary>
	/// Type is 0 when the caller omits it.
	/// </summary>
	public SnapshotGoal(int Minute, bool Home, int? Player, int? Assist, int Type = 0)
	{
		this.Minute = Minute;
		this.Home = Home;
		this.Player = Player;
		this.Assist = Assist;
		this.Type = Type;
	}

	public void Deconstruct(out int Minute, out bool Home, out int? Player, out int? Assist, out int Type)
	{
		Minute = this.Minute;
		Home = this.Home;
		Player = this.Player;
		Assist = this.Assist;
		Type = this.Type;
	}
}
