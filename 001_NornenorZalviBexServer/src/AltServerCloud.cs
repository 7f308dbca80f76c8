/*
 * Declares a type that holds no state and does nothing when constructed.
 */
namespace Nornenor.ZalviBex.Server
{
    public class AltServerCloud
    {
        public AltServerCloud()
        {
        }
    }
}
