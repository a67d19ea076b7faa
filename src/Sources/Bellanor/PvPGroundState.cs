/*
 * Base state exposing the owning machine's ground to board states.
 */
namespace Bellanor
{
    public class PvPGroundState : State
    {
        public PvPGround ground { get { return (Machine as PvPGroundMachine).ground; } }
    }
}
