/// <summary>
/// Five named states an idea can take, declared as a plain enum.
/// </summary>
public enum IdeaStatus { Erstellt, Publiziert, Bewertet, Verworfen, Vorprojekt };
