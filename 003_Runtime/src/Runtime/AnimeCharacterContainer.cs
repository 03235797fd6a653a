/*
 * Keeps an ordered, duplicate-free registry of per-character render controllers and renumbers each
 * live controller's CharacterID to its list position after every change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Plugins.AnimeShader.Runtime
{
    public sealed class AnimeCharacterContainer
    {
        private readonly HashSet<AnimePerCharacterRenderController> characterHashSet = new();
        public readonly List<AnimePerCharacterRenderController> characterList           = new();

        public void Add(AnimePerCharacterRenderController controller)
        {
            // The set rejects duplicates, so a controller added twice is listed once and IDs are
            // renumbered only on a real change.
            if (characterHashSet.Add(controller))
            {
                characterList.Add(controller);
                UpdateCharacterControllerIndex();
            }
        }

        public void Remove(AnimePerCharacterRenderController controller)
        {
            if (characterHashSet.Contains(controller))
            {
                characterHashSet.Remove(controller);
                characterList.Remove(controller);
                // Removing index 1 of three shifts the former index 2 down, and renumbering gives
                // it ID 1.
                UpdateCharacterControllerIndex();
            }
        }

        private void UpdateCharacterControllerIndex()
        {
            for (int i = 0, cnt = characterList.Count; i < cnt; i++)
            {
                var controller = characterList[i];
                if (controller)
                {
                    controller.CharacterID = i;
                }
            }
        }
    }
}
