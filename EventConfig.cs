/// <summary>
/// The game's configuration of one race event; EventInfo holds the selected one.
/// </summary>
[System.Serializable]
public class EventConfig
{
}
