/*
 * Declares an empty public class with no members or behaviour.
 */
namespace DupeCat.Core
{
    public class CoreStub
    {
    }
}
