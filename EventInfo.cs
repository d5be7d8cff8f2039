using UnityEngine;

/// <summary>
/// This is slightly different from EventConfig because there are other
/// race types that don't have EventConfigs which are based on user
/// preferences. This is defined by race mode (campaign/CustomRace/101ModeRace)
/// </summary>
[System.Serializable]
public class EventInfo
{
	public EventConfig selected_event_;
	public AiConfig ai_config_;
	
	/// <summary>
	/// Defaults apply when no series or cup has been chosen or stored yet.
	/// </summary>
	public string selected_series_ = "STREET";
	public string selected_cup_ = "BEGINNER";
	/// <summary>
	/// Always four entries, zero-filled until set; a different serialized length would replace this
	/// default when the object is loaded.
	/// </summary>
	public float[] ai_upgrades_ = new float[4];
}
