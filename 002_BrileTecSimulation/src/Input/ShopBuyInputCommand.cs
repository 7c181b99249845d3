/*
 * Requests buying a quantity of one item template from an NPC's shop. The quantity is stored as
 * given, with no sign or range check.
 */
namespace BrileTec.Simulation.Input;

public sealed class ShopBuyInputCommand : PlayerOrderedInputCommand
{
    public int NpcId { get; }
    public int TemplateId { get; }
    public int Quantity { get; }

    public ShopBuyInputCommand(int tick, int playerId, int npcId, int templateId, int quantity, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
        TemplateId = templateId;
        Quantity = quantity;
    }
}
