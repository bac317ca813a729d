/*
 * Names sound slots; the only slot defined is Transform.
 */
namespace Belritec.Ben10
{
    public enum Ben10SoundSlot
    {
        Transform
    }
}
