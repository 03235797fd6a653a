/*
 * Record types for character events; an outfit change carries the new outfit and the previous one.
 */
using UnityEngine;

public abstract record CharacterEvent;

public record OutfitChangedEvent(Outfit NewOutfit, Outfit OldOutfit) : CharacterEvent;
