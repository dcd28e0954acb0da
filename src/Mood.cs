/*
 * Names the actions the pet can play. Motion keeps the current one in Action and PetWindow offers
 * them in the 动作 menu and the auto-action pool. None is 0, so a new Motion starts idle; Sleep
 * lasts until woken, while the others end after Motion.ActionLength.
 */
namespace PrireLix
{
    internal enum Mood
    {
        None,
        Hop,
        Dance,
        Heart,
        Shy,
        Anger,
        Confused,
        Spin,
        Sleep
    }
}
