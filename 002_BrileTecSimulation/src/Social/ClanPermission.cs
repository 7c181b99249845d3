/*
 * Bit flags in a uint with one bit per clan permission, so a set of permissions combines with
 * bitwise OR.
 */
using System;

namespace BrileTec.Simulation.Social;

[Flags]
public enum ClanPermission : uint
{
    None = 0u,
    Invite = 1u << 0,
    Kick = 1u << 1,
    Promote = 1u << 2,
    Demote = 1u << 3,
    EditMOTD = 1u << 4,
    ManageTaxes = 1u << 5,
    DeclareWar = 1u << 6,
    ManageAlliances = 1u << 7,
    WithdrawBank = 1u << 8
}
