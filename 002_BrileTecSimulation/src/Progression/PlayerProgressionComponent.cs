/*
 * Holds a player's level, experience toward the next level, skill points and class.
 */
namespace BrileTec.Simulation.Progression;

public sealed class PlayerProgressionComponent
{
    public int Level { get; set; } = 1;
    public int Experience { get; set; }
    public int SkillPoints { get; set; }
    public string ClassId { get; set; } = string.Empty;
}
