using System;
using System.Linq;
using System.Reflection;
using Plugins.AnimeShader.Runtime;
using Plugins.Graphics.Controllers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;
using Xunit;

// J10, J26, J32, J39, J65-J67, J71: what the start scenes hold does its work from the start, with no part added here.
public class StartSceneTests : DesktopApp
{
    [Fact]
    public void J10_WithTheJwtSetADesktopTurnIsGeneratedByTheGenerationServer()
    {
        string jwt = Desktop.GenerationJwt;
        Desktop.GenerationJwt = "start-jwt";
        try
        {
            WithApp(appLoop =>
            {
                Turn(appLoop);
                Assert.Contains("[generation] << generate speech=", Servers());
            });
        }
        finally
        {
            Desktop.GenerationJwt = jwt;
        }
    }

    [Fact]
    public void J26_TheEnabledThemePutsOnItsOutfits()
    {
        WithApp(appLoop =>
        {
            ElectronProcessManager ui = SignIn(appLoop);
            Assert.True(RunUntil(() => appLoop.CharacterCatalog.Count > 0, 5));
            ui.onCharacterThemeChanged(Desktop.StartSceneId, true);
            CharacterOutfitData outfits = SceneLoop.INSTANCE.sceneData.characterData.characterOutfitData;
            Assert.True(RunUntil(() => outfits.dressedOutfit?.outfit.id == "witch" && outfits.dressedHair?.outfit.id == "witch_hat", 5));
        });
    }

    [Fact]
    public void J32_TheTurnsTransactionsReachSentry()
    {
        WithApp(appLoop =>
        {
            Turn(appLoop);
            Sentry.SentrySdk.Flush(TimeSpan.FromSeconds(5));
            Assert.Contains("[sentry] transaction speaking.start", Servers());
        }, boot: () =>
        {
            PerformanceTracerProvider.Initialize(); // as the first use does, with the DSN StartServers set
            return Desktop.Boot();
        });
        Sentry.SentrySdk.Close();
    }

    [Fact]
    public void J65_J66_ThePresetForTheDeviceIsAppliedAndTheCharacterIsRenderedAsAnime()
    {
        WithApp(appLoop =>
        {
            Assert.True(GraphicsQualityController.TryGetInstance(out GraphicsQualityController quality));
            Assert.Equal("High", quality.GetCurrentPreset().name); // a desktop
            Assert.Contains("GraphicsQualitySelectionRuleSet: matched device type Desktop.", Lines());
            CharacterData character = SceneLoop.INSTANCE.sceneData.characterData;
            AnimePerCharacterRenderController anime = character.characterOutfitData.animeRenderController;
            Renderer body = character.GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Contains(body, anime.allRenderers);
            Assert.Equal(1f, body.material.GetFloat("_ControlledByCharacterRenderController"));
            Assert.True(UniversalRenderPipeline.asset.rendererDataList[0].TryGetRendererFeature(out AnimeRendererFeature feature));
            Assert.NotNull(typeof(AnimeRendererFeature).GetField("uberPostProcessingPass", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(feature));
        });
    }

    [Fact] // J65: the preset's anti-aliasing is on the camera that renders the character, on both starts
    public void J65_ThePresetReachesTheCharactersCameraOnBothStarts()
    {
        WithApp(_ => AssertTheCharactersCameraHasThePreset());
        try
        {
            MobileJobsTests.Boot();
            AssertTheCharactersCameraHasThePreset();
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }

    [Fact]
    public void J71_TheDebugPageShowsAndSetsThePreset()
    {
        WithApp(appLoop =>
        {
            DebugUI.Container preset = DebugManager.instance.GetPanel("Graphics Quality").children.OfType<DebugUI.Container>().Single(c => c.displayName == "Preset");
            DebugUI.IntField id = preset.children.OfType<DebugUI.IntField>().Single();
            Assert.Equal(2, id.GetValue());
            id.SetValue(0);
            Assert.Equal("Low", preset.children.OfType<DebugUI.Value>().Single().GetValue());
            Assert.Equal(UpscalingFilterSelection.FSR, UniversalRenderPipeline.asset.upscalingFilter);
        });
    }

    [Fact] // J71: the page's Create puts up the pipeline's quality menu, Destroy takes it down
    public void J71_TheDebugPageCreatesAndDestroysTheQualityMenu()
    {
        WithApp(appLoop =>
        {
            DebugUI.Container menu = DebugManager.instance.GetPanel("Graphics Quality").children.OfType<DebugUI.Container>().Single(c => c.displayName == "Debug Menu");
            DebugUI.Button create = menu.children.OfType<DebugUI.Button>().Single(b => b.displayName == "Create");
            DebugUI.Button destroy = menu.children.OfType<DebugUI.Button>().Single(b => b.displayName == "Destroy");
            Assert.False(menu.isHidden || create.isHidden);
            create.action();
            Player.Frame();
            Assert.True(create.isHidden && !destroy.isHidden, "the menu is up");
            destroy.action();
            Player.Frame();
            Assert.True(!create.isHidden && destroy.isHidden, "the menu is gone");
        });
    }

    [Fact] // J67/J58: a news site in front makes the character read the newspaper (its Animator state), until it goes
    public void J67_ANewsSiteInFrontPlaysTheNewspaperState()
    {
        WithApp(appLoop =>
        {
            Animator animator = SceneLoop.INSTANCE.sceneData.characterData.animationData.animator;
            SignInAsGuest(appLoop);
            Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady)); // the compact window is up
            Desktop.Do("foreground \"Talks resume in Geneva - BBC News - Google Chrome\" chrome");
            Assert.True(RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Newspaper"), 10));
            Assert.Contains(Lines(), l => l.StartsWith("[Activity] Idle → Newspaper"));
            Desktop.Do("foreground \"Notes\" Player");
            Assert.True(RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"), 5));
        });
    }

    [Fact]
    public void J39_TheHostsCameraSwitchMovesTheCamera()
    {
        try
        {
            MobileJobsTests.Boot();
            Vector3 before = Camera.main.transform.position;
            Mobile.Call("ChangeActiveCamera", 1);
            Player.Run(2);
            Assert.NotEqual(before, Camera.main.transform.position);
        }
        finally
        {
            MobileJobsTests.Quit();
        }
    }

    static void AssertTheCharactersCameraHasThePreset()
    {
        Camera camera = SceneLoop.INSTANCE.sceneData.mainCamera;
        Assert.Same(camera, Camera.main);
        Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, camera.GetComponent<UniversalAdditionalCameraData>().antialiasing);
    }

    // The web UI's guest sign-in for a returning user; then Pipecat's session is up.
    ElectronProcessManager SignIn(WindowsAppLoop appLoop)
    {
        LoginService.MarkOnboardingComplete();
        appLoop.windowsUIController.ElectronUI.onLoginGuest();
        Assert.True(RunUntil(() => appLoop.pipecatController.IsSessionReady, 5));
        return appLoop.windowsUIController.ElectronUI;
    }

    // A typed turn, answered until the character speaks.
    void Turn(WindowsAppLoop appLoop)
    {
        SignIn(appLoop).onSubmitText("hello", Array.Empty<SubmitAttachment>());
        Assert.True(RunUntil(() => SceneLoop.INSTANCE.sceneData.characterData.isSpeaking, 8));
    }
}
