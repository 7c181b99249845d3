/*
 * Value record of one battle side's centre, spread, power and counts.
 */
namespace BrileTec.Shared.AI;
public readonly record struct TacticalConcentration(int BattleId,int SideId,int ControlOwnerId,float CenterX,float CenterZ,float Spread,float Power,int Count,int RangedCount,int SupportCount,bool Friendly);
