/*
 * The grab target that PullBulb puts on the cable's holder object and on the lamp's hitbox. It is
 * one of the game's static grab targets, so the game's native grab, started with no physics
 * object, finds it among the struck collider's parents and holds its colliderTransform.
 */
namespace ExtractionConfirmationButton
{
    internal sealed class PullLampGrip : StaticGrabObject
    {
        internal string hoverText;
    }
}
