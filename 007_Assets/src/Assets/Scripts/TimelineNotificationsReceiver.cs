/*
 * Receives Timeline notifications and dispatches each one by marker type. Command markers play a
 * baked animation on the character, background markers hide or restore the background, event
 * markers go to the character controller, and animator state markers toggle a bool parameter. All
 * targets come from the shared sceneData. Each branch returns after handling, so one notification
 * triggers at most one handler, and unrecognised types are ignored.
 */
using Animation;
using AnimationMath;
using UnityEngine;
using UnityEngine.Playables;

namespace Animation
{
    public class TimelineNotificationsReceiver : MonoBehaviour, INotificationReceiver {

        public SceneData sceneData;
        
        public void OnNotify(Playable origin, INotification notification, object context) 
        {
            // Markers are dropped outside play mode and until the character's animation data
            // reports inited, a flag that SimpleCharacterAnimationPlayer.Init sets last.
            if (!Application.isPlaying || !sceneData.characterData.animationData.inited) 
                return;

            if (notification == null)
                return;

            // Command markers are consumed even when skipped in review mode, so they never reach
            // the later branches.
            if (notification is CommandAnimationMarker commandMarker)
            {
                // Skip command animations during review playback
                if (!sceneData.reviewModeData.reviewAnimationMode)
                    HandleCommandAnimationMarker(commandMarker);
                
                return;
            }
            
            if (notification is BackgroundSwitchMarker bgMarker)
            {
                HandleBackgroundSwitchMarker(bgMarker);
                return;
            }
            
            if (notification is AnimationEventMarker animationEventMarker)
            {
                // The marker's name and string payload are forwarded unchanged together with the
                // character data.
                AICharacterController.HandleAnimationEventFromTimeline(sceneData.characterData, animationEventMarker.EventName, animationEventMarker.strData);
                return;
            }

            // "animatorState" lane → toggles one parameter in the AnimatorStatesData settings asset.
            if (notification is AnimatorStateMarker stateMarker)
            {
                HandleAnimatorStateMarker(stateMarker);
                return;
            }
        }
        
        /// <summary>
        /// Interrupts the current animation; Ultimate markers use the Ultimate buffer state and all
        /// others use Command.
        /// </summary>
        private void HandleCommandAnimationMarker(CommandAnimationMarker commandAnimationMarker)
        {
            if (sceneData.characterData == null)
            {
                Debug.LogError($"Character data is not assigned in {this}.", this);
                return;
            }
            
            Debug.Log($"Unity: HandleCommandAnimationMarker");
            AICharacterController.InterruptAndPlay(
                sceneData.characterData,
                AIAnimationData.Create(commandAnimationMarker.Animation),
                commandAnimationMarker.Ultimate
                    ? CharacterAnimationData.CharacterAnimationBufferState.Ultimate
                    : CharacterAnimationData.CharacterAnimationBufferState.Command
            );
        }
        
        /// <summary>
        /// The parameter asset comes from the character's animation data; Play activates and Stop
        /// deactivates the parameter named by the marker.
        /// </summary>
        private void HandleAnimatorStateMarker(AnimatorStateMarker animatorStateMarker)
        {
            AnimatorStatesData asset = sceneData.characterData.animationData.animatorStatesData;
            if (asset == null)
            {
                Debug.LogError($"AnimatorStatesData is not assigned in {this}.", this);
                return;
            }

            switch (animatorStateMarker.Action)
            {
                case AnimatorStateMarker.ActionType.Play:
                    AnimatorStatesController.ActivateAnimatorParameter(asset, animatorStateMarker.BoolParamId);
                    break;
                case AnimatorStateMarker.ActionType.Stop:
                    AnimatorStatesController.DeactivateAnimatorParameter(asset, animatorStateMarker.BoolParamId);
                    break;
            }
        }
        
        /// <summary>
        /// The marker's speed is passed straight to hide or restore; a missing backgrounds object
        /// logs an error and does nothing.
        /// </summary>
        private void HandleBackgroundSwitchMarker(BackgroundSwitchMarker backgroundSwitchMarker)
        {
            SceneBackgroundsData sceneBackgroundsData = sceneData.sceneBackgroundsData;
            if (sceneBackgroundsData == null)
            {
                Debug.LogError($"Backgrounds is not assigned in {this}.", this);
                return;
            }
            
            switch (backgroundSwitchMarker.Type)
            {
                case BackgroundSwitchMarker.SwitchType.Hide:
                    SceneBackgroundsController.HideBackground(sceneBackgroundsData, backgroundSwitchMarker.Speed);
                    break;
                case BackgroundSwitchMarker.SwitchType.Restore:
                    SceneBackgroundsController.RestoreBackground(sceneBackgroundsData, backgroundSwitchMarker.Speed);
                    break;
            }
        }
    }
}
