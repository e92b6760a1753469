/// <summary>
/// Spawn kind; Civilians can be rescued, and killing one can lose the match.
/// </summary>
public enum EnemyArchetype
{
    Soldier,
    Kamikaze,
    Civilian
}
