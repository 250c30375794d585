/*
 * Declares an empty public class with no members.
 */
namespace SolnoNex.Hardware;

public class Class1
{
}
