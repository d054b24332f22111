/*
 * Empty internal type with no members, so an instance carries no data.
 */
namespace System.Threading
{
    internal class AbortAction
    {
    }
}
