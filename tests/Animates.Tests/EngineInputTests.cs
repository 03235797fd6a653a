using System;
using System.IO;
using System.Linq;
using MagicaCloth2;
using Unity.Cinemachine;
using UnityEditor.Animations;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.StandIn;
using Xunit;

// J60–J63, J69, J74: scene components a scene author places on the desktop start's character scene, driven by the user's
// input through the stand-in's Input, trigger messages and audio filter blocks.
public class EngineInputTests : DesktopApp
{
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Player.Frame(1f / 30f);
    }

    static Transform Bone(SceneData data, BoneTypeObtebex bone) => data.characterData.animationData.bonesMapping.targetBones[(int)bone];

    static float Yaw(Transform t) => Mathf.Atan2((t.rotation * Vector3.forward).x, (t.rotation * Vector3.forward).z) * Mathf.Rad2Deg;

    [Fact]
    public void DraggingTheMouseOrbitsTheCameraAndTurnsObjects()
    {
        CameraController orbit = null;
        WithScene(data =>
        {
            // The brain puts the main camera where the live virtual camera is: the orbit turns the desktop's follow framing.
            orbit = data.animateAppConfigurator.desktopRoot.GetComponentInChildren<CinemachineCamera>().gameObject.AddComponent<CameraController>();
            orbit.pivot = Bone(data, BoneTypeObtebex.HEAD);
            data.mainCamera.gameObject.AddComponent<CMHoldToRotate_LegacyInput>();
            data.sceneBackgroundsData.backgrounds[0].gameObject.AddComponent<TouchRotation>();
            var turner = new GameObject("Turner"); // a turned host: the dragged object turns from its own pose, not the host's
            turner.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            turner.AddComponent<LookAtTargetConroller>().target = data.sceneBackgroundsData.reviewBackgroundContainer;
        }, data =>
        {
            Transform camera = data.mainCamera.transform, room = data.sceneBackgroundsData.backgrounds[0].transform;
            float cameraYaw = Yaw(camera);
            Vector3 offset = camera.position - orbit.pivot.position;
            InputDevices.Mouse(960f, 540f);
            Frames(1);
            InputDevices.Key(KeyCode.Mouse0, true);
            Frames(1);
            for (int i = 1; i <= 5; i++)
            {
                InputDevices.Mouse(960f + 20f * i, 540f);
                Frames(1);
                Assert.Equal(2f, CinemachineCore.GetInputAxis("Mouse X"), 3); // 20 px this frame, while held
            }
            Assert.Equal(-50f, Mathf.DeltaAngle(0f, Yaw(room)), 0);                  // 100 px × 0.5°
            InputDevices.Key(KeyCode.Mouse0, false);
            Frames(30);

            Assert.Equal(0f, CinemachineCore.GetInputAxis("Mouse X"));
            Assert.Equal(10f, Mathf.DeltaAngle(cameraYaw, Yaw(camera)), 0);                // 100 px × 0.1, at its 10° limit
            Assert.Equal(offset.magnitude, Vector3.Distance(camera.position, orbit.pivot.position), 2); // around the head
            Assert.Equal(10f, Vector3.Angle(offset, camera.position - orbit.pivot.position), 0);
            Assert.Equal(10f, Yaw(data.sceneBackgroundsData.reviewBackgroundContainer), 0);     // the dragged object too
            Assert.InRange(Mathf.DeltaAngle(0f, Yaw(room)), 100f, 170f);            // and on with its inertia
        });
    }

    [Fact]
    public void TheMouseTurnsTheCharactersHead()
    {
        WithScene(data =>
        {
            var userHead = new GameObject("UserHead").transform;
            userHead.SetParent(data.transform, false);
            data.characterData.gazeData.gazeTarget = userHead;
            LookAtUserHead look = data.gameObject.AddComponent<LookAtUserHead>();
            look.sceneData = data;
            look.target = userHead;
        }, data =>
        {
            Transform head = Bone(data, BoneTypeObtebex.HEAD);
            InputDevices.Mouse(960f, 540f);
            Frames(30);
            float ahead = Yaw(head);
            InputDevices.Mouse(1800f, 540f); // the right of the screen: the character's left
            Frames(90);

            Assert.True(data.characterData.gazeData.gazeTarget.position.x < -0.3f);
            Assert.InRange(Mathf.DeltaAngle(ahead, Yaw(head)), -60f, -5f);
        });
    }

    [Fact]
    public void SpaceStartsAndStopsAMicrophoneRecording()
    {
        Animator animator = null;
        WithScene(data =>
        {
            new GameObject("MicrophoneRecordTest").AddComponent<MicrophoneRecordTest>().transform.SetParent(data.transform);
            data.characterData.gameObject.AddComponent<CharacterAnimationController>();
            animator = data.characterData.animationData.animator;
            ((AnimatorController)animator.runtimeAnimatorController).AddParameter("Attack", AnimatorControllerParameterType.Trigger);
        }, data =>
        {
            Directory.CreateDirectory(Application.dataPath + "/Tests"); // the project's Assets/Tests, where it saves
            string wav = Path.Combine(Application.dataPath, "Tests", "mic_record_0.wav");
            File.Delete(wav);
            InputDevices.Key(KeyCode.Space, true);
            InputDevices.Key(KeyCode.Space, false);
            Frames(1);
            Assert.Contains("MicrophoneRecordTest: Recording started.", Lines());
            Assert.True(animator.GetBool("Attack"));

            MicrophoneInput.Say(Enumerable.Repeat(0.25f, 48000).ToArray(), 48000);
            Assert.True(RunUntil(() => !MicrophoneInput.Speaking));
            InputDevices.Key(KeyCode.Space, true);
            Frames(1);

            Assert.Contains(Lines(), l => l.StartsWith("MicrophoneRecordTest: Saved ") && l.EndsWith(wav));
            Assert.True(new FileInfo(wav).Length > 48000 * 2);
        });
    }

    [Fact]
    public void TheCursorInTheHandsTriggerRaisesTheHandRig()
    {
        HandsRigController hands = null;
        Transform cursor = null;
        WithScene(data =>
        {
            Transform hand = Bone(data, BoneTypeObtebex.HAND_R);
            var trigger = hand.gameObject.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.15f;
            hands = hand.gameObject.AddComponent<HandsRigController>();
            hands.handRig = new GameObject("HandRig").AddComponent<Rig>();
            hands.handRig.transform.SetParent(data.characterData.transform, false);

            cursor = new GameObject("Cursor", typeof(SphereCollider), typeof(MagicaSphereCollider)).transform;
            cursor.SetParent(data.transform, false);
            cursor.GetComponent<SphereCollider>().radius = 0.05f;
            MagicaCursorColliderDriver driver = cursor.gameObject.AddComponent<MagicaCursorColliderDriver>();
            driver.Field("rayCamera", data.mainCamera).Field("planeAnchor", Bone(data, BoneTypeObtebex.PELVIS_TRANSLATION));
        }, data =>
        {
            Transform hand = Bone(data, BoneTypeObtebex.HAND_R);
            InputDevices.Mouse(0f, 0f);
            Frames(10);
            Assert.True(hands.handRig.weight < 0.05f);

            Vector3 onHand = data.mainCamera.WorldToScreenPoint(hand.position);
            InputDevices.Mouse(onHand.x, onHand.y);
            Frames(30);
            Assert.Equal(1, hands.triggerCount);
            Assert.True(hands.handRig.weight > 0.95f);

            InputDevices.Mouse(0f, 0f);
            Frames(30);
            Assert.Equal(0, hands.triggerCount);
            Assert.True(hands.handRig.weight < 0.05f);
        });
    }

    [Fact]
    public void APlayingAudioSourceReachesTheSpeakerThroughTheRouter()
    {
        AudioSource source = null;
        WithScene(data =>
        {
            var music = new GameObject("Music");
            music.SetActive(false);
            music.transform.SetParent(data.transform, false);
            source = music.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("tone", 48000, 1, 48000, false);
            source.clip.SetData(Enumerable.Range(0, 48000).Select(i => 0.5f * Mathf.Sin(i * 0.0576f)).ToArray(), 0);
            NAudioPcmOutput output = music.AddComponent<NAudioPcmOutput>();
            output.startConfig = new NAudioPcmOutput.NAudioConfig("", 48000, 2, 2f);
            music.AddComponent<UnityAudioRouter>().output = output;
            music.SetActive(true);
        }, data =>
        {
            // The one native render stream (the character's player has it at 24 kHz mono): samples queued or played.
            Func<long> samples = () => NativeAudioRender.TotalPlayedFrames * NativeAudioRender.ActiveChannels + NativeAudioRender.QueuedSamples;
            long before = samples();
            source.Play();
            Frames(15);
            source.Stop();
            Frames(1);

            long blocks = 15 * 48000 / 30 / 1024; // whole 1024-frame blocks of the audio clock in 0.5 s
            Assert.Equal(blocks * 1024 * 2, samples() - before);
        });
    }
}
