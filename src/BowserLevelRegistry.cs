/*
 * Builds a level asset and its content container at runtime and registers them with REPOLib.
 * RegisterLevel creates the Level and an empty valuables preset. It writes the Level's settings by
 * name through two reflection helpers, which quietly skip any field that is missing or has the
 * wrong type. It then fills the LevelContent's private fields through cached Harmony field
 * references, using empty module lists and null connect and block objects, before handing the
 * content to REPOLib.
 */
using System.Collections.Generic;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace Alranix.REPO.Bowser;

internal static class BowserLevelRegistry
{
    /// <summary>
    /// Each accessor is resolved once, by private field name, when the class is first used. Writing
    /// through an accessor sets that LevelContent field directly, because the content object is
    /// built in code rather than deserialized.
    /// </summary>
    private static readonly AccessTools.FieldRef<LevelContent, Level> LevelContentLevelRef
        = AccessTools.FieldRefAccess<LevelContent, Level>("_level");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentStartRoomsRef
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_startRooms");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal1Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal1");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal2Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal2");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesNormal3Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesNormal3");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage1Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage1");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage2Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage2");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesPassage3Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesPassage3");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd1Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd1");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd2Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd2");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesDeadEnd3Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesDeadEnd3");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction1Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction1");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction2Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction2");
    private static readonly AccessTools.FieldRef<LevelContent, List<GameObject>> LevelContentModulesExtraction3Ref
        = AccessTools.FieldRefAccess<LevelContent, List<GameObject>>("_modulesExtraction3");
    private static readonly AccessTools.FieldRef<LevelContent, GameObject> LevelContentConnectObjectRef
        = AccessTools.FieldRefAccess<LevelContent, GameObject>("_connectObject");
    private static readonly AccessTools.FieldRef<LevelContent, GameObject> LevelContentBlockObjectRef
        = AccessTools.FieldRefAccess<LevelContent, GameObject>("_blockObject");

    /// <summary>
    /// Each call creates new ScriptableObjects, so calling it twice builds and registers two
    /// separate levels. The returned Level is the same object stored in the content's level field.
    /// </summary>
    public static Level RegisterLevel()
    {
        Level level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - Alranix Bowser";
        level.NarrativeName = "Alranix - Bowser";

        LevelValuables valuables = ScriptableObject.CreateInstance<LevelValuables>();
        valuables.name = "Valuables - Alranix Bowser";
        // All seven size lists are set to empty lists rather than left null, so the preset has no
        // valuables to place.
        valuables.tiny = new List<PrefabRef>();
        valuables.small = new List<PrefabRef>();
        valuables.medium = new List<PrefabRef>();
        valuables.big = new List<PrefabRef>();
        valuables.wide = new List<PrefabRef>();
        valuables.tall = new List<PrefabRef>();
        valuables.veryTall = new List<PrefabRef>();

        // With module and passage counts of 0 and every module list empty below, the level has no
        // generated rooms. Every SetLevelField call is a silent no-op if the value's runtime type
        // does not fit the field. For example, passing 8 instead of 8f to a float field would box
        // an int and be skipped, which is why the float literals carry the f suffix.
        SetLevelField(level, "ModuleAmount", 0);
        SetLevelField(level, "PassageMaxAmount", 0);
        SetLevelField(level, "HasEnemies", false);
        SetLevelField(level, "ValuablePresets", new List<LevelValuables> { valuables });
        SetLevelField(level, "AmbiencePresets", new List<LevelAmbience>());
        // Fog starts 8 units from the camera and reaches full density at 90, using dark red-brown
        // tones that match the ambient and vignette colors below.
        SetLevelField(level, "FogColor", new Color(0.09f, 0.015f, 0.004f));
        SetLevelField(level, "FogStartDistance", 8f);
        SetLevelField(level, "FogEndDistance", 90f);
        SetLevelField(level, "AmbientColor", new Color(0.26f, 0.09f, 0.04f));
        SetLevelField(level, "AmbientColorAdaptation", new Color(0.10f, 0.03f, 0.015f));
        SetLevelField(level, "ColorTemperature", 12f);
        SetLevelField(level, "ColorFilter", new Color(1f, 0.88f, 0.78f, 1f));
        SetLevelField(level, "BloomIntensity", 7.5f);
        SetLevelField(level, "BloomThreshold", 0.72f);
        SetLevelField(level, "VignetteColor", new Color(0.08f, 0.01f, 0f, 1f));
        SetLevelField(level, "VignetteIntensity", 0.36f);
        SetLevelField(level, "VignetteSmoothness", 0.8f);
        SetLevelField(level, "DiscordIcon", "level");
        // These fields get a non-null placeholder only when the type has not already filled them.
        // Fields of a non-class type, or of type string, are left alone.
        EnsureLevelFieldInstance(level, "LoadingGraphic01");
        EnsureLevelFieldInstance(level, "LoadingGraphic02");
        EnsureLevelFieldInstance(level, "LoadingGraphic03");
        EnsureLevelFieldInstance(level, "ConnectObject");
        EnsureLevelFieldInstance(level, "BlockObject");

        LevelContent content = ScriptableObject.CreateInstance<LevelContent>();
        content.name = "Alranix Bowser Content";
        LevelContentLevelRef(content) = level;
        LevelContentStartRoomsRef(content) = new List<GameObject>();
        LevelContentModulesNormal1Ref(content) = new List<GameObject>();
        LevelContentModulesNormal2Ref(content) = new List<GameObject>();
        LevelContentModulesNormal3Ref(content) = new List<GameObject>();
        LevelContentModulesPassage1Ref(content) = new List<GameObject>();
        LevelContentModulesPassage2Ref(content) = new List<GameObject>();
        LevelContentModulesPassage3Ref(content) = new List<GameObject>();
        LevelContentModulesDeadEnd1Ref(content) = new List<GameObject>();
        LevelContentModulesDeadEnd2Ref(content) = new List<GameObject>();
        LevelContentModulesDeadEnd3Ref(content) = new List<GameObject>();
        LevelContentModulesExtraction1Ref(content) = new List<GameObject>();
        LevelContentModulesExtraction2Ref(content) = new List<GameObject>();
        LevelContentModulesExtraction3Ref(content) = new List<GameObject>();
        // The connect and block objects are set to null explicitly, matching the empty module
        // lists.
        LevelContentConnectObjectRef(content) = null;
        LevelContentBlockObjectRef(content) = null;

        // Registration comes last, so REPOLib receives content whose fields have all been
        // assigned.
        Levels.RegisterLevel(content);
        return level;
    }

    /// <summary>
    /// AccessTools.Field finds public and non-public fields. A missing field or a null value
    /// returns without any change. IsInstanceOfType accepts a value whose type is the field type or
    /// derives from it.
    /// </summary>
    private static void SetLevelField(Level level, string fieldName, object value)
    {
        var field = AccessTools.Field(typeof(Level), fieldName);
        if (field == null || value == null)
        {
            return;
        }

        if (!field.FieldType.IsInstanceOfType(value))
        {
            return;
        }

        field.SetValue(level, value);
    }

    /// <summary>
    /// Allocates an instance of the field's declared type when the field is currently null.
    /// GetUninitializedObject skips every constructor and field initializer, so all members of the
    /// new object hold default values. A value that already exists is never replaced.
    /// </summary>
    private static void EnsureLevelFieldInstance(Level level, string fieldName)
    {
        var field = AccessTools.Field(typeof(Level), fieldName);
        if (field == null)
        {
            return;
        }

        if (!field.FieldType.IsClass || field.FieldType == typeof(string))
        {
            return;
        }

        if (field.GetValue(level) != null)
        {
            return;
        }

        var instance = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(field.FieldType);
        field.SetValue(level, instance);
    }
}
