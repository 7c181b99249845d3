using BrileTec.Shared.Items;

namespace BrileTec.Simulation.Systems;

// A planned creature world drop: the template, its quantity and how the drop is presented.
public readonly record struct PlannedCreatureDrop(
    int TemplateId,
    int Quantity,
    WorldDropPresentation Style);
