/*
 * Wraps reflection access to non-public fields and methods of game types such as
 * EnvironmentDirector, LevelGenerator, RoundDirector and Module, so callers can read or overwrite
 * their state through typed static methods. Each FieldInfo and MethodInfo is looked up once, when
 * the class is first used, and cached in a static readonly field. Every field accessor goes
 * through the Get, GetBool, GetInt or SetField helpers. These return a default or do nothing when
 * a lookup came back null or the instance is null. The two methods are called through delegates
 * built once from their MethodInfo.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Alranix.REPO.Bowser;

/// <summary>
/// The only state is the cached reflection handles. AccessTools.Field and AccessTools.Method return
/// null when a name is not found, so a bad name makes the matching getter return a default and the
/// setter do nothing, instead of throwing here.
/// </summary>
internal static class BowserAccess
{
    /// <summary>
    /// Each name string must match the target type's declared field exactly, including case; for
    /// example playerSpawned is lower camel while SetupDone is not.
    /// </summary>
    private static readonly FieldInfo EnvironmentSetupDoneField = AccessTools.Field(typeof(EnvironmentDirector), "SetupDone");
    private static readonly FieldInfo EnvironmentMainCameraField = AccessTools.Field(typeof(EnvironmentDirector), "MainCamera");
    private static readonly FieldInfo EnvironmentAmbientColorField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColor");
    private static readonly FieldInfo EnvironmentAmbientColorNewField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorNew");
    private static readonly FieldInfo EnvironmentAmbientColorPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorPrevious");
    private static readonly FieldInfo EnvironmentAmbientColorAdaptationField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptation");
    private static readonly FieldInfo EnvironmentAmbientColorAdaptationNewField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptationNew");
    private static readonly FieldInfo EnvironmentAmbientColorAdaptationPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "AmbientColorAdaptationPrevious");
    private static readonly FieldInfo EnvironmentDarkAdaptationLerpField = AccessTools.Field(typeof(EnvironmentDirector), "DarkAdaptationLerp");
    private static readonly FieldInfo EnvironmentFogColorField = AccessTools.Field(typeof(EnvironmentDirector), "FogColor");
    private static readonly FieldInfo EnvironmentFogColorNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogColorNew");
    private static readonly FieldInfo EnvironmentFogColorPreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogColorPrevious");
    private static readonly FieldInfo EnvironmentFogStartDistanceField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistance");
    private static readonly FieldInfo EnvironmentFogStartDistanceNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistanceNew");
    private static readonly FieldInfo EnvironmentFogStartDistancePreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogStartDistancePrevious");
    private static readonly FieldInfo EnvironmentFogEndDistanceField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistance");
    private static readonly FieldInfo EnvironmentFogEndDistanceNewField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistanceNew");
    private static readonly FieldInfo EnvironmentFogEndDistancePreviousField = AccessTools.Field(typeof(EnvironmentDirector), "FogEndDistancePrevious");
    private static readonly FieldInfo LevelGeneratorAllPlayersReadyField = AccessTools.Field(typeof(LevelGenerator), "AllPlayersReady");
    private static readonly FieldInfo LevelGeneratorEnemyReadyField = AccessTools.Field(typeof(LevelGenerator), "EnemyReady");
    private static readonly FieldInfo LevelGeneratorModulesSpawnedField = AccessTools.Field(typeof(LevelGenerator), "ModulesSpawned");
    private static readonly FieldInfo LevelGeneratorPlayerSpawnedField = AccessTools.Field(typeof(LevelGenerator), "playerSpawned");
    private static readonly FieldInfo RunManagerLevelPreviousField = AccessTools.Field(typeof(RunManager), "levelPrevious");
    private static readonly FieldInfo PlayerAvatarIsDisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo PlayerAvatarDeadSetField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    private static readonly FieldInfo ValuableDirectorSetupCompleteField = AccessTools.Field(typeof(ValuableDirector), "setupComplete");
    private static readonly FieldInfo ValuableDirectorValuablesSpawnedField = AccessTools.Field(typeof(ValuableDirector), "valuablesSpawned");
    private static readonly FieldInfo RoundDirectorExtractionPointsField = AccessTools.Field(typeof(RoundDirector), "extractionPoints");
    private static readonly FieldInfo RoundDirectorExtractionPointsCompletedField = AccessTools.Field(typeof(RoundDirector), "extractionPointsCompleted");
    private static readonly FieldInfo RoundDirectorExtractionPointListField = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
    private static readonly FieldInfo LoadingUiLevelAnimationCompletedField = AccessTools.Field(typeof(LoadingUI), "levelAnimationCompleted");
    private static readonly FieldInfo LevelPointInStartRoomField = AccessTools.Field(typeof(LevelPoint), "inStartRoom");
    private static readonly FieldInfo ModuleSetupDoneField = AccessTools.Field(typeof(Module), "SetupDone");
    private static readonly FieldInfo ModuleStartRoomField = AccessTools.Field(typeof(Module), "StartRoom");
    private static readonly FieldInfo ModuleGridXField = AccessTools.Field(typeof(Module), "GridX");
    private static readonly FieldInfo ModuleGridYField = AccessTools.Field(typeof(Module), "GridY");
    private static readonly FieldInfo PhysGrabObjectGrabDisableTimerField = AccessTools.Field(typeof(PhysGrabObject), "grabDisableTimer");
    private static readonly FieldInfo ImpactDetectorIsNotValuableField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isNotValuable");
    private static readonly FieldInfo ItemAttributesHasIconField = AccessTools.Field(typeof(ItemAttributes), "hasIcon");
    private static readonly MethodInfo ModuleSetAllChecklistMethod = AccessTools.Method(typeof(Module), "SetAllChecklist");
    /// <summary>
    /// The parameter array restricts the lookup to the GenerateDone signature that takes a
    /// PhotonMessageInfo.
    /// </summary>
    private static readonly MethodInfo LevelGeneratorGenerateDoneMethod = AccessTools.Method(typeof(LevelGenerator), "GenerateDone", [typeof(PhotonMessageInfo)]);

    /// <summary>
    /// Static readonly initializers run in textual order, so the MethodInfo fields above are
    /// already set when these run; moving these lines above them would leave both delegates null.
    /// </summary>
    private static readonly ModuleSetAllChecklistDelegate ModuleSetAllChecklistCall = CreateDelegate<ModuleSetAllChecklistDelegate>(ModuleSetAllChecklistMethod);
    private static readonly LevelGeneratorGenerateDoneDelegate LevelGeneratorGenerateDoneCall = CreateDelegate<LevelGeneratorGenerateDoneDelegate>(LevelGeneratorGenerateDoneMethod);

    /// <summary>
    /// The first parameter receives the target instance, because AccessTools.MethodDelegate given
    /// only an instance method builds an open-instance delegate.
    /// </summary>
    private delegate void ModuleSetAllChecklistDelegate(Module module);
    private delegate void LevelGeneratorGenerateDoneDelegate(LevelGenerator instance, PhotonMessageInfo info);

    /// <summary>
    /// Color, start and end distance are each written to the current, New and Previous fields
    /// alike, so any blend between Previous and New yields the value set here rather than easing
    /// from an older one.
    /// </summary>
    public static void SetEnvironmentFog(EnvironmentDirector director, Color color, float startDistance, float endDistance)
    {
        SetField(EnvironmentFogColorField, director, color);
        SetField(EnvironmentFogColorNewField, director, color);
        SetField(EnvironmentFogColorPreviousField, director, color);
        SetField(EnvironmentFogStartDistanceField, director, startDistance);
        SetField(EnvironmentFogStartDistanceNewField, director, startDistance);
        SetField(EnvironmentFogStartDistancePreviousField, director, startDistance);
        SetField(EnvironmentFogEndDistanceField, director, endDistance);
        SetField(EnvironmentFogEndDistanceNewField, director, endDistance);
        SetField(EnvironmentFogEndDistancePreviousField, director, endDistance);
    }

    /// <summary>
    /// Both the ambient and the adaptation color get the same current/New/Previous treatment as the
    /// fog values.
    /// </summary>
    public static void SetEnvironmentAmbient(EnvironmentDirector director, Color ambient, Color adaptation)
    {
        SetField(EnvironmentAmbientColorField, director, ambient);
        SetField(EnvironmentAmbientColorNewField, director, ambient);
        SetField(EnvironmentAmbientColorPreviousField, director, ambient);
        SetField(EnvironmentAmbientColorAdaptationField, director, adaptation);
        SetField(EnvironmentAmbientColorAdaptationNewField, director, adaptation);
        SetField(EnvironmentAmbientColorAdaptationPreviousField, director, adaptation);
    }

    /// <summary>
    /// Only the single lerp field is written; it has no New or Previous companions in this class.
    /// </summary>
    public static void SetEnvironmentDarkAdaptation(EnvironmentDirector director, float value)
    {
        SetField(EnvironmentDarkAdaptationLerpField, director, value);
    }

    /// <summary>
    /// Yields null when the field was not found, the director is null, or the stored object is not
    /// a Camera.
    /// </summary>
    public static Camera? GetEnvironmentMainCamera(EnvironmentDirector director)
    {
        return Get<Camera>(EnvironmentMainCameraField, director);
    }

    public static void SetEnvironmentMainCamera(EnvironmentDirector director, Camera? camera)
    {
        SetField(EnvironmentMainCameraField, director, camera);
    }

    public static void SetEnvironmentSetupDone(EnvironmentDirector director, bool value)
    {
        SetField(EnvironmentSetupDoneField, director, value);
    }

    public static void SetAllPlayersReady(LevelGenerator generator, bool value)
    {
        SetField(LevelGeneratorAllPlayersReadyField, generator, value);
    }

    /// <summary>
    /// False is also returned when the field or generator is missing, so false cannot be told apart
    /// from a failed read.
    /// </summary>
    public static bool GetAllPlayersReady(LevelGenerator generator)
    {
        return GetBool(LevelGeneratorAllPlayersReadyField, generator);
    }

    public static void SetEnemyReady(LevelGenerator generator, bool value)
    {
        SetField(LevelGeneratorEnemyReadyField, generator, value);
    }

    public static void SetModulesSpawned(LevelGenerator generator, int value)
    {
        SetField(LevelGeneratorModulesSpawnedField, generator, value);
    }

    public static void SetPlayerSpawnedCount(LevelGenerator generator, int value)
    {
        SetField(LevelGeneratorPlayerSpawnedField, generator, value);
    }

    /// <summary>
    /// GetInt falls back to 0, so a zero result may mean the count is zero or that the field could
    /// not be read.
    /// </summary>
    public static int GetPlayerSpawnedCount(LevelGenerator generator)
    {
        return GetInt(LevelGeneratorPlayerSpawnedField, generator);
    }

    public static void SetLevelPrevious(RunManager manager, Level? level)
    {
        SetField(RunManagerLevelPreviousField, manager, level);
    }

    public static bool GetIsDisabled(PlayerAvatar avatar)
    {
        return GetBool(PlayerAvatarIsDisabledField, avatar);
    }

    public static bool GetDeadSet(PlayerAvatar avatar)
    {
        return GetBool(PlayerAvatarDeadSetField, avatar);
    }

    public static void SetValuableSetupComplete(ValuableDirector director, bool value)
    {
        SetField(ValuableDirectorSetupCompleteField, director, value);
    }

    public static void SetValuableValuablesSpawned(ValuableDirector director, bool value)
    {
        SetField(ValuableDirectorValuablesSpawnedField, director, value);
    }

    /// <summary>
    /// Both counters are zeroed and the list is emptied. A later pass that repopulates extraction
    /// points then starts from an empty state.
    /// </summary>
    public static void ResetRoundExtraction(RoundDirector director)
    {
        SetField(RoundDirectorExtractionPointsField, director, 0);
        SetField(RoundDirectorExtractionPointsCompletedField, director, 0);
        // The list is cleared in place, so the RoundDirector keeps the same List instance; a null
        // list or missing field is skipped.
        var extractionPoints = Get<System.Collections.Generic.List<GameObject>>(RoundDirectorExtractionPointListField, director);
        extractionPoints?.Clear();
    }

    public static bool GetLevelAnimationCompleted(LoadingUI ui)
    {
        return GetBool(LoadingUiLevelAnimationCompletedField, ui);
    }

    /// <summary>
    /// The checklist method runs first and the flags and grid position are written after it. If
    /// SetAllChecklist itself changes any of these fields, the values passed here still end up
    /// stored. When the method was not found, only the field writes happen.
    /// </summary>
    public static void ConfigureStartRoomModule(Module module, int gridX, int gridY)
    {
        ModuleSetAllChecklistCall?.Invoke(module);
        SetField(ModuleSetupDoneField, module, true);
        SetField(ModuleStartRoomField, module, true);
        SetField(ModuleGridXField, module, gridX);
        SetField(ModuleGridYField, module, gridY);
    }

    public static void MarkLevelPointInStartRoom(LevelPoint point, bool value)
    {
        SetField(LevelPointInStartRoomField, point, value);
    }

    public static void SetGrabDisableTimer(PhysGrabObject grab, float value)
    {
        SetField(PhysGrabObjectGrabDisableTimerField, grab, value);
    }

    public static void SetImpactDetectorNotValuable(PhysGrabObjectImpactDetector detector, bool value)
    {
        SetField(ImpactDetectorIsNotValuableField, detector, value);
    }

    public static bool GetItemHasIcon(ItemAttributes attributes)
    {
        return GetBool(ItemAttributesHasIconField, attributes);
    }

    /// <summary>
    /// Does nothing when the GenerateDone lookup failed, so callers get no error if that method is
    /// absent.
    /// </summary>
    public static void GenerateDone(LevelGenerator generator)
    {
        if (LevelGeneratorGenerateDoneCall is null) return;
        // A default PhotonMessageInfo is passed because this is a direct local call; anything
        // GenerateDone reads from that argument will hold default values.
        LevelGeneratorGenerateDoneCall(generator, default);
    }

    /// <summary>
    /// The "as T" cast gives null, not an exception, when the stored object is some other type; the
    /// class constraint is what allows "as".
    /// </summary>
    private static T? Get<T>(FieldInfo? field, object? instance) where T : class
    {
        return field is null || instance is null ? null : field.GetValue(instance) as T;
    }

    /// <summary>
    /// Returns true only when the field exists, the instance is non-null and the stored value is a
    /// bool equal to true.
    /// </summary>
    private static bool GetBool(FieldInfo? field, object? instance)
    {
        return field is not null && instance is not null && field.GetValue(instance) is bool value && value;
    }

    /// <summary>
    /// Falls back to 0 when the field, the instance or an int value is missing.
    /// </summary>
    private static int GetInt(FieldInfo? field, object? instance)
    {
        return field is not null && instance is not null && field.GetValue(instance) is int value ? value : 0;
    }

    /// <summary>
    /// The boxed value's type must be assignable to the field's type, since FieldInfo.SetValue
    /// throws ArgumentException otherwise; for example an int field needs a boxed int, not a float.
    /// Null instances and failed lookups are silently ignored.
    /// </summary>
    private static void SetField(FieldInfo? field, object? instance, object? value)
    {
        if (field is null || instance is null) return;
        field.SetValue(instance, value);
    }

    /// <summary>
    /// A null MethodInfo gives a null delegate, which the callers above check with ?. or an
    /// explicit null test.
    /// </summary>
    private static TDelegate? CreateDelegate<TDelegate>(MethodInfo? method) where TDelegate : Delegate
    {
        return method is null ? null : AccessTools.MethodDelegate<TDelegate>(method);
    }

}
