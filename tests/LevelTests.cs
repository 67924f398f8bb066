/*
 * Checks level generation and presentation, both when the boss level is forced and when the game
 * picks its own level. Private LevelPoint.NavMeshCheck is called by reflection, and its iterator
 * tells the two apart: on the boss arena it finishes at once, while elsewhere it yields as the
 * game's does. StartOnGameLevel starts runs with increasing seeds until a normal level comes up.
 * This lets one test show that the boss look and loading icon are undone on a later normal level.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class LevelTests
{
    /// <summary>
    /// Returns the coroutine unstarted; the first MoveNext runs it up to its first yield, and false
    /// means it ended without waiting.
    /// </summary>
    private static IEnumerator NavMeshCheck(LevelPoint point)
    {
        return (IEnumerator)typeof(LevelPoint).GetMethod("NavMeshCheck", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(point, null);
    }

    /// <summary>A seed whose first pick, with the level not forced, is one of the game's.</summary>
    private static void StartOnGameLevel()
    {
        // No ForceBowserLevel is passed, so the setting keeps its default of off and the boss
        // level appears only if a seed's random pick lands on it.
        for (int seed = 1; ; seed++)
        {
            Game.StartRun(seed);
            if (RunManager.instance.levelCurrent.name != "Level - Alranix Bowser")
            {
                return;
            }
        }
    }

    [Fact]
    public void BossLevelGeneratesTheArenaWithPlayersBossAndTail()
    {
        Game.StartRun(1, false, ("ForceBowserLevel", true));
        Game.Until(Game.OnStage);

        LevelGenerator generator = LevelGenerator.Instance;
        Transform arena = Game.Find("PrivaLor Root");
        // The arena root is the only child of LevelParent, so no game rooms were generated beside
        // it.
        Assert.Same(generator.LevelParent.transform, arena.parent);
        Assert.Equal(1, generator.LevelParent.transform.childCount);
        Assert.Equal(6, Object.FindObjectsOfType<SpawnPoint>().Length);
        Vector3 player = PlayerController.instance.transform.position;
        // The player must stand within 0.5 of one of the six spawn points.
        Assert.Contains(Object.FindObjectsOfType<SpawnPoint>(), s => Vector3.Distance(s.transform.position, player) < 0.5f);
        Assert.True(generator.Generated);
        Assert.NotNull(Game.Find("Alranix Bowser").GetComponentInChildren<Animator>(true));
        Assert.Single(Object.FindObjectsOfType<PhysGrabObject>(), g => g.name.StartsWith("Alranix Bowser Tail"));

        LevelPoint point = Object.FindObjectsOfType<LevelPoint>().First();
        // On the arena the check ends without yielding.
        Assert.False(NavMeshCheck(point).MoveNext());
    }

    [Fact]
    public void OtherLevelsGenerateAsTheGameDoes()
    {
        StartOnGameLevel();
        LevelPoint point = new GameObject("Check").AddComponent<LevelPoint>();
        // On a normal level the check yields and waits, and once the game reaches Main it has
        // marked the point checked.
        Assert.True(NavMeshCheck(point).MoveNext());
        Game.Until(() => GameDirector.instance.currentState == GameDirector.gameState.Main, 20f);

        Assert.NotNull(Game.Find("Start Room"));
        Assert.Null(Game.Find("PrivaLor Root"));
        Assert.True(point.NavMeshChecked);
    }

    [Fact]
    public void BossLevelPresentsItsLookAndLoadingScreen()
    {
        Game.StartRun(1, false, ("ForceBowserLevel", true));
        Game.Until(Game.OnStage);

        Level level = LevelGenerator.Instance.Level;
        Assert.Equal(level.FogColor, RenderSettings.fogColor);
        // Fog ends at 90 while the camera's far plane is 100, so the camera sees past the fog end.
        Assert.Equal(90f, RenderSettings.fogEndDistance);
        Assert.Equal(level.AmbientColor, RenderSettings.ambientLight);
        Assert.Equal(UnityEngine.Rendering.AmbientMode.Trilight, RenderSettings.ambientMode);
        Assert.Equal(level.FogColor, Camera.main.backgroundColor);
        Assert.Equal(100f, Camera.main.farClipPlane);
        Assert.Equal("FINAL BOSS", LoadingUI.instance.levelNumberText.text);
        Assert.Equal("Alranix - Bowser", LoadingUI.instance.levelNameText.text);
        Transform icon = LoadingUI.instance.levelNameText.transform.parent.Find("Alranix Bowser Loading Icon");
        Assert.True(icon.gameObject.activeSelf);
        Assert.Equal(16, icon.GetComponent<Image>().sprite.texture.width);
        // The item icon lights stay off on the boss level.
        Assert.False(ItemManager.instance.itemIconLights.activeSelf);

        // The icon reference is kept from the boss run, so this shows a later normal level hides
        // it and puts the level's own name back.
        StartOnGameLevel();
        Game.Until(() => GameDirector.instance.currentState == GameDirector.gameState.Main, 20f);
        Assert.False(icon.gameObject.activeSelf);
        Assert.Equal(RunManager.instance.levelCurrent.NarrativeName, LoadingUI.instance.levelNameText.text);
    }
}
