/*
 * Registers this assembly's particle initializers, particle updaters and related enums with
 * Stride's serialization system. The class-level DataSerializerGlobalAttribute list pairs data
 * types with serializers for the Default profile, one attribute per type. Initialize builds the
 * run-time registration: contract aliases for the thirteen class types, eight listed Stride
 * modules, nineteen id-keyed Default entries and three empty profiles. That object is only
 * registered when Initialize reaches its last two calls, to DataSerializerFactory and
 * AssemblyRegistry. Warnings CS0219 and CS0162 are suppressed around both namespaces.
 * AssemblyProcessedAttribute is an empty marker type.
 */
#pragma warning disable 219, 162

namespace Stride.Core.DataSerializers
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using Stride.Core;
    using Stride.Core.Serialization;
    using Stride.Core.Serialization.Contents;
    using Stride.Core.Mathematics;
    using Stride.Graphics;
    using Stride.Core.Storage;

    /// <summary>Serializer factory for assembly <c>StrideVfxForge.Stride</c>.</summary>
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeDistributedPositionInitializerSerializer), typeof(StrideVfxForge.Stride.ForgeDistributedPositionInitializer), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxSpawnDistribution>), typeof(StrideVfxForge.Core.VfxSpawnDistribution), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Stride.ForgePositionInitializerKind>), typeof(StrideVfxForge.Stride.ForgePositionInitializerKind), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleWiggleUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleWiggleUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleSpinUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleSpinUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute((System.Type)null, typeof(System.Collections.Generic.IReadOnlyList<StrideVfxForge.Core.VfxFloatKey>), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleSwirlUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleSwirlUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleTurbulenceUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleTurbulenceUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleDragUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleDragUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleBendUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleBendUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleCurlNoiseUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleCurlNoiseUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleAttractorUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleAttractorUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeParticleParametricUpdaterSerializer), typeof(StrideVfxForge.Stride.ForgeParticleParametricUpdater), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxParametricKind>), typeof(StrideVfxForge.Core.VfxParametricKind), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeRingPositionInitializerSerializer), typeof(StrideVfxForge.Stride.ForgeRingPositionInitializer), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeShapePositionInitializerSerializer), typeof(StrideVfxForge.Stride.ForgeShapePositionInitializer), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxParticleEmitShape>), typeof(StrideVfxForge.Core.VfxParticleEmitShape), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxEmitPlacement>), typeof(StrideVfxForge.Core.VfxEmitPlacement), Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(StrideVfxForgeStride_ForgeSpeedScaledVelocityInitializerSerializer), typeof(StrideVfxForge.Stride.ForgeSpeedScaledVelocityInitializer), Stride.Core.Serialization.DataSerializerGenericMode.None, false, true, Profile = "Default")]
    public static class StrideVfxForge_StrideSerializerFactory
    {
        // Fills one AssemblySerializers object in a fixed order: aliases, then modules, then
        // profiles, and only then registers it. Each call creates and registers a new object, so
        // the registration reflects exactly what this method body adds and nothing built up
        // elsewhere. The thirteen aliases, the nineteen Default entries and the nineteen
        // class-level attributes are parallel lists over the same types. A type added to one list
        // but not the others would end up registered in one place and missing from another.
        static internal void Initialize()
        {
            // The assembly is reached through this class's own type, so the registration always
            // describes the assembly that contains this factory. AssemblyRegistry.Register below
            // uses the same lookup, so both calls refer to the same assembly.
            var assemblySerializers = new Stride.Core.Serialization.AssemblySerializers(typeof(StrideVfxForge_StrideSerializerFactory).GetTypeInfo().Assembly);

            // Each alias ties a contract name, spelled exactly as the type's simple name, to one
            // of the thirteen class types that also have a dedicated serializer class. The five
            // enums and IReadOnlyList<VfxFloatKey> get no alias here. The third argument is false
            // for every alias in this list.
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeDistributedPositionInitializer", typeof(StrideVfxForge.Stride.ForgeDistributedPositionInitializer), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleWiggleUpdater", typeof(StrideVfxForge.Stride.ForgeParticleWiggleUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleSpinUpdater", typeof(StrideVfxForge.Stride.ForgeParticleSpinUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleSwirlUpdater", typeof(StrideVfxForge.Stride.ForgeParticleSwirlUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleTurbulenceUpdater", typeof(StrideVfxForge.Stride.ForgeParticleTurbulenceUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleDragUpdater", typeof(StrideVfxForge.Stride.ForgeParticleDragUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleBendUpdater", typeof(StrideVfxForge.Stride.ForgeParticleBendUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleCurlNoiseUpdater", typeof(StrideVfxForge.Stride.ForgeParticleCurlNoiseUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleAttractorUpdater", typeof(StrideVfxForge.Stride.ForgeParticleAttractorUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeParticleParametricUpdater", typeof(StrideVfxForge.Stride.ForgeParticleParametricUpdater), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeRingPositionInitializer", typeof(StrideVfxForge.Stride.ForgeRingPositionInitializer), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeShapePositionInitializer", typeof(StrideVfxForge.Stride.ForgeShapePositionInitializer), false));
            
            assemblySerializers.DataContractAliases.Add(new Stride.Core.Serialization.AssemblySerializers.DataContractAlias("ForgeSpeedScaledVelocityInitializer", typeof(StrideVfxForge.Stride.ForgeSpeedScaledVelocityInitializer), false));
            
            // The eight modules are each reached through a type that lives in them: the
            // mathematics, engine, rendering, particles, core, root, graphics and shaders
            // serializer factories. The list therefore follows wherever those factory types are
            // defined rather than naming assemblies or modules directly.
            assemblySerializers.Modules.Add(typeof(Stride_Core_MathematicsSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_EngineSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_RenderingSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_ParticlesSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_CoreSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(StrideSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_GraphicsSerializerFactory).GetTypeInfo().Module);
            
            assemblySerializers.Modules.Add(typeof(Stride_ShadersSerializerFactory).GetTypeInfo().Module);
            
            // The Default profile holds nineteen entries, one per class-level attribute and in the
            // same order. Each entry keys a data type by a fixed ObjectId built from four uint
            // parts and names its serializer. The thirteen classes use their own serializer
            // classes and the five enums use EnumSerializer<T>. IReadOnlyList<VfxFloatKey> gets
            // null, matching its attribute, which also passes a null serializer type. The id
            // values are fixed constants written into each entry, not computed from the types at
            // run time.
            assemblySerializers.Profiles["Default"] = new Stride.Core.Serialization.AssemblySerializersPerProfile
            {
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1498560194u, 1781990488u, 397678903u, 2188508231u), typeof(StrideVfxForge.Stride.ForgeDistributedPositionInitializer), typeof(StrideVfxForgeStride_ForgeDistributedPositionInitializerSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1586001591u, 4085350817u, 1774854844u, 276783088u), typeof(StrideVfxForge.Core.VfxSpawnDistribution), typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxSpawnDistribution>)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(4230226779u, 1150471912u, 167498279u, 2410142051u), typeof(StrideVfxForge.Stride.ForgePositionInitializerKind), typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Stride.ForgePositionInitializerKind>)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1532197311u, 2449109549u, 3135295884u, 482592196u), typeof(StrideVfxForge.Stride.ForgeParticleWiggleUpdater), typeof(StrideVfxForgeStride_ForgeParticleWiggleUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(2567858123u, 3239210660u, 1614833754u, 1719074807u), typeof(StrideVfxForge.Stride.ForgeParticleSpinUpdater), typeof(StrideVfxForgeStride_ForgeParticleSpinUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(113169992u, 120423429u, 769781817u, 3479733589u), typeof(System.Collections.Generic.IReadOnlyList<StrideVfxForge.Core.VfxFloatKey>), null),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(2332425115u, 1828621274u, 462022615u, 3786973716u), typeof(StrideVfxForge.Stride.ForgeParticleSwirlUpdater), typeof(StrideVfxForgeStride_ForgeParticleSwirlUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(2896049689u, 562012055u, 984297609u, 1625044929u), typeof(StrideVfxForge.Stride.ForgeParticleTurbulenceUpdater), typeof(StrideVfxForgeStride_ForgeParticleTurbulenceUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(3484441256u, 3003902177u, 1336956492u, 664285332u), typeof(StrideVfxForge.Stride.ForgeParticleDragUpdater), typeof(StrideVfxForgeStride_ForgeParticleDragUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(411230062u, 2469327816u, 1695240266u, 2901275116u), typeof(StrideVfxForge.Stride.ForgeParticleBendUpdater), typeof(StrideVfxForgeStride_ForgeParticleBendUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(4232689846u, 3084810527u, 1727049065u, 735029816u), typeof(StrideVfxForge.Stride.ForgeParticleCurlNoiseUpdater), typeof(StrideVfxForgeStride_ForgeParticleCurlNoiseUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1140380993u, 2914361463u, 1579487614u, 1310154216u), typeof(StrideVfxForge.Stride.ForgeParticleAttractorUpdater), typeof(StrideVfxForgeStride_ForgeParticleAttractorUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(470591229u, 717285647u, 1399665314u, 3040195450u), typeof(StrideVfxForge.Stride.ForgeParticleParametricUpdater), typeof(StrideVfxForgeStride_ForgeParticleParametricUpdaterSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(450284071u, 3555869290u, 3827248186u, 296103511u), typeof(StrideVfxForge.Core.VfxParametricKind), typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxParametricKind>)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1570506654u, 853788582u, 2653519644u, 454189548u), typeof(StrideVfxForge.Stride.ForgeRingPositionInitializer), typeof(StrideVfxForgeStride_ForgeRingPositionInitializerSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1746138739u, 1349350238u, 947349305u, 2239826943u), typeof(StrideVfxForge.Stride.ForgeShapePositionInitializer), typeof(StrideVfxForgeStride_ForgeShapePositionInitializerSerializer)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(3273281240u, 128902628u, 3463774932u, 1733854856u), typeof(StrideVfxForge.Core.VfxParticleEmitShape), typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxParticleEmitShape>)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(1597688693u, 1279641250u, 2068274322u, 1376808668u), typeof(StrideVfxForge.Core.VfxEmitPlacement), typeof(Stride.Core.Serialization.Serializers.EnumSerializer<StrideVfxForge.Core.VfxEmitPlacement>)),
                new Stride.Core.Serialization.AssemblySerializerEntry(new Stride.Core.Storage.ObjectId(3337935240u, 1669493777u, 3040135602u, 3411626889u), typeof(StrideVfxForge.Stride.ForgeSpeedScaledVelocityInitializer), typeof(StrideVfxForgeStride_ForgeSpeedScaledVelocityInitializerSerializer)),
            };

            // Hash, Content and Clone are registered as empty profiles, so this assembly
            // contributes no entries of its own to them. Of the four profile names set here, only
            // Default maps any types to serializers.
            assemblySerializers.Profiles["Hash"] = new Stride.Core.Serialization.AssemblySerializersPerProfile();
            assemblySerializers.Profiles["Content"] = new Stride.Core.Serialization.AssemblySerializersPerProfile();
            assemblySerializers.Profiles["Clone"] = new Stride.Core.Serialization.AssemblySerializersPerProfile();
            
            // Registration comes after every alias, module and profile is in place, because the
            // steps above only build the local object. Until this call, DataSerializerFactory has
            // not been given the object, so none of the entries built above are registered with it
            // yet.
            Stride.Core.Serialization.DataSerializerFactory.RegisterSerializationAssembly(assemblySerializers);
            // Registers the same assembly with AssemblyRegistry under a single category, "engine";
            // the category array passed here has exactly one element.
            Stride.Core.Reflection.AssemblyRegistry.Register(typeof(StrideVfxForge_StrideSerializerFactory).GetTypeInfo().Assembly, new[] { "engine" });
        }
    }
}

#pragma warning restore 219, 162


#pragma warning disable 219, 162

namespace Stride.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Stride.Core;
    using Stride.Core.Reflection;
    using global::StrideVfxForge.Stride;
    
    /// <summary>
    /// Declares an attribute with no members and no AttributeUsage of its own, so it carries no
    /// data and only marks whatever it is applied to.
    /// </summary>
    public class AssemblyProcessedAttribute : Attribute
    {
    }
}

#pragma warning restore 219, 162
