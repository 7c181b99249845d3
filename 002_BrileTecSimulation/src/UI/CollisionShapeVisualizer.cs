using System;
using System.Collections.Generic;
using System.Linq;
using Stride.Core.Mathematics;
using Stride.Engine;
using Stride.Extensions;
using Stride.Graphics;
using Stride.Graphics.GeometricPrimitives;
using Stride.Physics;
using Stride.Rendering;

namespace BrileTec.Simulation.UI;

/// <summary>
/// Shows the physics bodies of the server scene (F4): each scene entity carrying a physics component gets a marker
/// box that follows the body's world pose after every physics step. Markers are hidden while the view is off and
/// removed when their body leaves the scene.
/// </summary>
public sealed class CollisionShapeVisualizer
{
    private readonly Scene _scene;
    private readonly Model _markerModel;
    private readonly Dictionary<Entity, Entity> _markers = new();

    public CollisionShapeVisualizer(Scene scene, GraphicsDevice graphicsDevice)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        _markerModel = new Model();
        _markerModel.Meshes.Add(new Mesh { Draw = GeometricPrimitive.Cube.New(graphicsDevice, 1f).ToMeshDraw(), MaterialIndex = 0 });
    }

    public bool IsVisible { get; set; }

    public void Toggle() => IsVisible = !IsVisible;

    public void Update()
    {
        var bodies = _scene.Entities.Where(entity => entity.Get<PhysicsComponent>() is not null).ToHashSet();
        foreach (var (body, marker) in _markers.Where(pair => !bodies.Contains(pair.Key)).ToArray())
        {
            _scene.Entities.Remove(marker);
            _markers.Remove(body);
        }

        foreach (var body in bodies)
        {
            if (!_markers.TryGetValue(body, out var marker))
            {
                marker = new Entity($"CollisionShape:{body.Name}");
                marker.Add(new ModelComponent { Model = _markerModel, IsShadowCaster = false });
                _scene.Entities.Add(marker);
                _markers[body] = marker;
            }

            marker.Enabled = IsVisible;
            body.Transform.WorldMatrix.Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 position);
            marker.Transform.Position = position;
            marker.Transform.Rotation = rotation;
            marker.Transform.Scale = scale;
        }
    }
}
