/// <summary>
/// The game's configuration of the AI opponents of a race; EventInfo holds the selected one.
/// </summary>
[System.Serializable]
public class AiConfig
{
}
