using System.Numerics;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Spells;
