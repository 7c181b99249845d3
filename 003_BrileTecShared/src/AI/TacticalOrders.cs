/*
 * Carries a tactical order for a battle as a value record and checks whether its fields lie within
 * accepted bounds.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Numerics;

namespace BrileTec.Shared.AI;
public readonly record struct TacticalOrder(int BattleId,int Revision,TacticalOrderKind Kind,float DestinationX,float DestinationZ,int TargetId,ArmyStrategy Strategy=ArmyStrategy.Balanced)
{public Vector2 Destination=>new(DestinationX,DestinationZ);public bool IsValid=>BattleId>=0&&Revision>0&&Enum.IsDefined(Kind)&&Enum.IsDefined(Strategy)&&float.IsFinite(Destination.X)&&float.IsFinite(Destination.Y)&&MathF.Abs(Destination.X)<=1000000&&MathF.Abs(Destination.Y)<=1000000&&TargetId>=0&&(Kind is not(TacticalOrderKind.Focus or TacticalOrderKind.Protect)||TargetId>0);}
