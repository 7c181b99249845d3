/*
 * Registers serializers for twelve UI enum types with the Stride serialization system. The class
 * attributes declare each enum with an EnumSerializer for the Default profile. Initialize builds
 * the matching runtime table: an AssemblySerializers for this assembly whose Default profile holds
 * one entry per enum, each keyed by an ObjectId, while the Hash, Content and Clone profiles are
 * created empty. Initialize then hands that table to DataSerializerFactory and records the
 * assembly in AssemblyRegistry under the "engine" category. The attribute list and the Default
 * entries name the same twelve types in the same order, each appearing once in each list.
 */
#nullable enable
namespace Stride.Core.DataSerializers
{
    // StructLayout with LayoutKind.Auto and CharSet.Auto leaves layout and string marshalling to
    // the runtime; the class declares no fields. Each DataSerializerGlobalAttribute that follows
    // names a concrete EnumSerializer<T> together with the enum T it handles and places it in the
    // Default profile, with generic mode None because every line names a closed serializer type
    // rather than an open generic.
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.NpcRoleKind>), typeof(global::BrileTec.Shared.UI.NpcRoleKind), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.QuestMarkKind>), typeof(global::BrileTec.Shared.UI.QuestMarkKind), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.RelationStance>), typeof(global::BrileTec.Shared.UI.RelationStance), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.StatGlyphKind>), typeof(global::BrileTec.Shared.UI.StatGlyphKind), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UiMarkKind>), typeof(global::BrileTec.Shared.UI.UiMarkKind), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UITextAlign>), typeof(global::BrileTec.Shared.UI.UITextAlign), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.WorldTextRole>), typeof(global::BrileTec.Shared.UI.WorldTextRole), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIButtonTone>), typeof(global::BrileTec.Shared.UI.UIButtonTone), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIWindowPresentationCategory>), typeof(global::BrileTec.Shared.UI.UIWindowPresentationCategory), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIWindowHeaderStyle>), typeof(global::BrileTec.Shared.UI.UIWindowHeaderStyle), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIState>), typeof(global::BrileTec.Shared.UI.UIState), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    [global::Stride.Core.Serialization.DataSerializerGlobalAttribute(typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIBarVariant>), typeof(global::BrileTec.Shared.UI.UIBarVariant), global::Stride.Core.Serialization.DataSerializerGenericMode.None, false, false, Profile = "Default")]
    public static class BrileTec_UISerializerFactory
    {
        // Takes no input and returns nothing; its whole effect is the two registrations at its
        // end, so every module and profile is filled in before the table is handed over.
        internal static void Initialize()
        {
            // The assembly is reached through this class's own type, so the table describes
            // whichever assembly this class is compiled into.
            var assemblySerializers = new global::Stride.Core.Serialization.AssemblySerializers(global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(BrileTec_UISerializerFactory)).Assembly);
            // Adds the module that contains Stride_CommunityToolkit_ImGuiSerializerFactory to the
            // table's module list, so that module is recorded alongside this assembly's own
            // serializers.
            assemblySerializers.Modules.Add(typeof(Stride_CommunityToolkit_ImGuiSerializerFactory).Module);
            // Default is the only profile given entries here; its collection initializer calls Add
            // once per AssemblySerializerEntry, so the profile holds the twelve entries in the
            // order written.
            assemblySerializers.Profiles["Default"] = new global::Stride.Core.Serialization.AssemblySerializersPerProfile
            {
                // Each entry joins three things: an ObjectId built from four 32-bit parts, the
                // enum type being serialized, and the EnumSerializer<T> for that same type. Type
                // and serializer must match pairwise, as every line here does; the ObjectId values
                // are used exactly as written and carry no meaning that can be read from this
                // code.
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2116283492u, 1597944663u, 3321447038u, 4290425323u), typeof(global::BrileTec.Shared.UI.NpcRoleKind), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.NpcRoleKind>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2746359597u, 1749021163u, 2677089003u, 724478432u), typeof(global::BrileTec.Shared.UI.QuestMarkKind), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.QuestMarkKind>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2139911593u, 2376920495u, 1889057591u, 3798360612u), typeof(global::BrileTec.Shared.UI.RelationStance), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.RelationStance>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(4205456801u, 3081385118u, 2541244909u, 3301696871u), typeof(global::BrileTec.Shared.UI.StatGlyphKind), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.StatGlyphKind>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(3357301120u, 2341448184u, 962389134u, 2886824564u), typeof(global::BrileTec.Shared.UI.UiMarkKind), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UiMarkKind>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(1730338462u, 2063201984u, 3235237804u, 982192281u), typeof(global::BrileTec.Shared.UI.UITextAlign), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UITextAlign>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(1126846914u, 2041999899u, 1926273111u, 1358444916u), typeof(global::BrileTec.Shared.UI.WorldTextRole), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.WorldTextRole>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2055377872u, 1672208184u, 3307678623u, 154891585u), typeof(global::BrileTec.Shared.UI.UIButtonTone), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIButtonTone>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(541206180u, 4075596598u, 1522920011u, 3628418922u), typeof(global::BrileTec.Shared.UI.UIWindowPresentationCategory), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIWindowPresentationCategory>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2842632423u, 749113317u, 2960018821u, 4273887639u), typeof(global::BrileTec.Shared.UI.UIWindowHeaderStyle), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIWindowHeaderStyle>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(1524336946u, 3002247918u, 1307420817u, 2001077581u), typeof(global::BrileTec.Shared.UI.UIState), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIState>)),
                new global::Stride.Core.Serialization.AssemblySerializerEntry(new global::Stride.Core.Storage.ObjectId(2496322624u, 423345168u, 2711939624u, 2176403306u), typeof(global::BrileTec.Shared.UI.UIBarVariant), typeof(global::Stride.Core.Serialization.Serializers.EnumSerializer<global::BrileTec.Shared.UI.UIBarVariant>)),
            };
            // Hash, Content and Clone are each created with an empty initializer, so these profile
            // names exist in the table but contribute no entries from this assembly.
            assemblySerializers.Profiles["Hash"] = new global::Stride.Core.Serialization.AssemblySerializersPerProfile
            {
            };
            assemblySerializers.Profiles["Content"] = new global::Stride.Core.Serialization.AssemblySerializersPerProfile
            {
            };
            assemblySerializers.Profiles["Clone"] = new global::Stride.Core.Serialization.AssemblySerializersPerProfile
            {
            };
            // Hands the finished table to the global DataSerializerFactory; it comes after every
            // profile assignment because the table is passed as it stands at this point.
            global::Stride.Core.Serialization.DataSerializerFactory.RegisterSerializationAssembly(assemblySerializers);
            // Registers the same assembly, found again through this class's type, with
            // AssemblyRegistry under the single category "engine", so both registrations refer to
            // one assembly.
            global::Stride.Core.Reflection.AssemblyRegistry.Register(global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(BrileTec_UISerializerFactory)).Assembly, new string[] { "engine" });
        }
    }
}
namespace Stride.Core
{
    /// <summary>
    /// A marker attribute with no members and no constructor parameters; it carries no data, so any
    /// effect comes only from its presence on a target. Its layout settings match those on the
    /// serializer factory class.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
    public class AssemblyProcessedAttribute : global::System.Attribute { }
}
