/*
 * One scheduled intro enemy: template id, spawn delay in seconds and elite flag.
 */
namespace BrileTec.Simulation.World;
internal readonly record struct IntroEnemySlot(int TemplateId, int DelaySeconds, bool Elite = false);
