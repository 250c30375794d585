/*
 * Declares an empty public class with no members.
 */
namespace SolnoNex.Core;

public class Placeholder
{
}
