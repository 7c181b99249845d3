using System.Numerics;
using BrileTec.Shared.Spells;
using BrileTec.Simulation.Diplomatics;
using BrileTec.Simulation.Enemies;
using BrileTec.Simulation.Faction;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Spells;
